/*
 * Checks two targets that need no service. Version, which is also what a run with no target
 * prints, must show the version of the assembly that holds DeployContext. Logging writes one
 * message per level. The console shows Debug and Verbose only with --verbosity=diagnostic, while
 * Deploy.log in the tool folder receives every level on both runs.
 */
namespace Deploy.Tests;

public class ToolTests
{
    private static readonly string AssemblyVersion = typeof(DeployContext).Assembly.GetName().Version!.ToString();

    [Fact]
    public void VersionAndDefaultPrintTheAssemblyVersion()
    {
        Assert.Contains(AssemblyVersion, DeployTool.Run(DeployTool.BuildDir, "--target=Version"));
        Assert.Contains(AssemblyVersion, DeployTool.Run(DeployTool.BuildDir));
    }

    [Fact]
    public void LoggingFollowsVerbosityOnTheConsoleAndWritesEveryLevelToTheFile()
    {
        var toolDir = DeployTool.CreateRelease(DeployTool.NewRoot(), "client01", "Log-1", DeployTool.FreePort());
        var logFile = Path.Combine(toolDir, "Deploy.log");

        var plain = DeployTool.Run(toolDir, "--target=Logging");
        var fileAfterPlain = File.ReadAllText(logFile);
        var diagnostic = DeployTool.Run(toolDir, "--target=Logging", "--verbosity=diagnostic");
        // The log file keeps growing across runs, so cutting off the first run's length leaves
        // only what the diagnostic run added.
        var fileAfterDiagnostic = File.ReadAllText(logFile)[fileAfterPlain.Length..];

        // Trimming lets a console line equal the bare level name despite surrounding whitespace or
        // a CR.
        var lines = plain.Split('\n').Select(l => l.Trim()).ToArray();
        Assert.Contains("Information", lines);
        Assert.Contains("Warning", lines);
        Assert.Contains("Error", lines);
        Assert.DoesNotContain("Debug", lines);
        Assert.DoesNotContain("Verbose", lines);

        lines = diagnostic.Split('\n').Select(l => l.Trim()).ToArray();
        Assert.All(new[] { "Debug", "Verbose", "Information", "Warning", "Error" }, level => Assert.Contains(level, lines));

        foreach (var file in new[] { fileAfterPlain, fileAfterDiagnostic })
        {
            Assert.All(new[] { "[DEB] Debug", "[VER] Verbose", "[INF] Information", "[WAR] Warning", "[ERR] Error" }, line => Assert.Contains(line, file));
        }
    }
}
