/*
 * Runs the deploy tool's service targets on Linux and checks the results in systemd. It looks at
 * unit files, Status and List output, MainPID and a start counter file. WithDeployed builds a
 * release with a free port and deploys it with any extra arguments. It then passes the tool folder
 * and port to the test and undeploys in finally, even when an assertion fails. Tests that create a
 * second release undeploy that one themselves.
 */
using System.Text.RegularExpressions;

namespace Deploy.Tests;

/// <summary>
/// The service tasks on Linux against the systemctl stand-in; every test has a client of its own.
/// </summary>
public class ServiceTests
{
    private readonly string _root = DeployTool.NewRoot();
    /// <summary>
    /// The client is part of each unit name, e.g. Alarm-client1a2b3c4d-3, so the random suffix
    /// keeps units of different tests apart.
    /// </summary>
    private readonly string _client = "client" + Guid.NewGuid().ToString("N")[..8];

    private string Release(string release, int port) => DeployTool.CreateRelease(_root, _client, release, port);

    private string Status(string toolDir) => DeployTool.Run(toolDir, "--target=Status");

    /// <summary>
    /// Reads MainPID from systemctl. It is 0 when no process runs for the unit, which the undeploy
    /// test relies on.
    /// </summary>
    private static int MainPid(string serviceName)
        => int.Parse(System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("systemctl", ["show", "--property", "MainPID", "--value", serviceName]) { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd());

    private void WithDeployed(Action<string, int> test, params string[] deployArgs)
    {
        var port = DeployTool.FreePort();
        var toolDir = Release("Alarm-3", port);
        try
        {
            // Extra deploy switches follow the target, e.g. --target=Deploy --skipStart.
            DeployTool.Run(toolDir, ["--target=Deploy", .. deployArgs]);
            test(toolDir, port);
        }
        finally
        {
            DeployTool.Run(toolDir, "--target=UnDeploy");
        }
    }

    [Fact]
    public void DeployWritesTheUnitAndStartsTheService()
    {
        WithDeployed((toolDir, port) =>
        {
            var unit = File.ReadAllText($"/etc/systemd/system/Alarm-{_client}-3.service");
            // The unit runs the Alarm executable from the release folder, which is the parent of
            // the tool folder.
            Assert.Contains($"ExecStart={Path.GetDirectoryName(toolDir)}/Alarm", unit);
            // Status prints the state, the service name and, in parentheses, host:port of the
            // running service.
            Assert.Matches($@"Status: Running Alarm-{_client}-3 \(\S+:{port}\)", Status(toolDir));
        });
    }

    [Fact]
    public void DeployWithSkipStartLeavesTheServiceStopped()
    {
        WithDeployed((toolDir, _) => Assert.Contains($"Status: Stopped Alarm-{_client}-3", Status(toolDir)), "--skipStart");
    }

    [Fact]
    public void StopAndStartChangeTheState()
    {
        WithDeployed((toolDir, port) =>
        {
            DeployTool.Run(toolDir, "--target=Stop");
            Assert.Contains($"Status: Stopped Alarm-{_client}-3", Status(toolDir));
            DeployTool.Run(toolDir, "--target=Start");
            // The pause gives the freshly started service time to open its port before Status is
            // read.
            Thread.Sleep(500);
            Assert.Matches($@"Status: Running Alarm-{_client}-3 \(\S+:{port}\)", Status(toolDir));
        });
    }

    [Fact]
    public void RestartRunsTheServiceAgainOnce()
    {
        WithDeployed((toolDir, _) =>
        {
            var pid = MainPid($"Alarm-{_client}-3");
            // Alarm.starts has one line after deploy and two after a restart, so its line count
            // counts starts.
            var starts = Path.Combine(Path.GetDirectoryName(toolDir)!, "Alarm.starts");
            Assert.Single(File.ReadAllLines(starts));
            DeployTool.Run(toolDir, "--target=Restart");
            Assert.Contains("Status: Running", Status(toolDir));
            // A different main pid shows the process was replaced, not kept.
            Assert.NotEqual(pid, MainPid($"Alarm-{_client}-3"));
            Assert.Equal(2, File.ReadAllLines(starts).Length);
        });
    }

    [Fact]
    public void Restart2RestartsARunningServiceAndStartsAStoppedOne()
    {
        WithDeployed((toolDir, _) =>
        {
            var pid = MainPid($"Alarm-{_client}-3");
            // On a running service Restart2 prints invoke restart. On a stopped one it prints
            // invoke full restart, and the service then runs.
            Assert.Contains("invoke restart", DeployTool.Run(toolDir, "--target=Restart2"));
            Assert.NotEqual(pid, MainPid($"Alarm-{_client}-3"));

            DeployTool.Run(toolDir, "--target=Stop");
            Assert.Contains("invoke full restart", DeployTool.Run(toolDir, "--target=Restart2"));
            Assert.Contains("Status: Running", Status(toolDir));
        });
    }

    [Fact]
    public void StopOtherStopsTheOtherVersions()
    {
        WithDeployed((toolDir, _) =>
        {
            var otherDir = Release("Alarm-4", DeployTool.FreePort());
            try
            {
                // Deploying version 4 with --stopOther stops the running version 3 of the same
                // client.
                DeployTool.Run(otherDir, "--target=Deploy", "--stopOther");
                Assert.Contains("Status: Running", Status(otherDir));
                Assert.Contains("Status: Stopped", Status(toolDir));

                DeployTool.Run(toolDir, "--target=Start");
                Assert.Contains("Status: Running", Status(toolDir));
                // StopOther, run from version 4's folder, stops version 3 again and leaves 4
                // running.
                DeployTool.Run(otherDir, "--target=StopOther");
                Assert.Contains("Status: Stopped", Status(toolDir));
                Assert.Contains("Status: Running", Status(otherDir));
            }
            finally
            {
                DeployTool.Run(otherDir, "--target=UnDeploy");
            }
        });
    }

    [Fact]
    public void ListShowsEveryReleaseBetweenTheMarkers()
    {
        WithDeployed((toolDir, port) =>
        {
            var otherDir = Release("Alarm-4", DeployTool.FreePort());
            DeployTool.Run(otherDir, "--target=Deploy", "--skipStart");
            // A certs folder under the client is not a release. The count of exactly two Service
            // lines below checks that it is left out.
            Directory.CreateDirectory(Path.Combine(_root, "products", _client, "certs"));

            var output = DeployTool.Run(toolDir, "--target=List");
            // Version 4 is undeployed before the assertions, so a failing assertion cannot leave
            // its unit behind.
            DeployTool.Run(otherDir, "--target=UnDeploy");
            // Only the text between the markers is checked. Singleline lets .* run across line
            // breaks.
            var list = Regex.Match(output, "--- List result start ---(.*)--- List result end ---", RegexOptions.Singleline).Groups[1].Value;
            var clientDir = Path.Combine(_root, "products", _client);
            // Each entry reads name;version;state;folder;host:port. The stopped release has an
            // empty address.
            Assert.Matches($@"Service: Alarm;3;Running;{clientDir}/Alarm-3;\S+:{port};", list);
            Assert.Contains($"Service: Alarm;4;Stopped;{clientDir}/Alarm-4;;", list);
            Assert.Equal(2, Regex.Matches(list, "Service: ").Count);
        });

        // Where no client folder is found, List still ends with its markers.
        Assert.Contains("--- List result end ---", DeployTool.Run(DeployTool.BuildDir, "--target=List", "--basePath=/"));
    }

    [Fact]
    public void UnDeployStopsAndRemovesTheService()
    {
        var toolDir = Release("Alarm-3", DeployTool.FreePort());
        DeployTool.Run(toolDir, "--target=Deploy");
        var pid = MainPid($"Alarm-{_client}-3");

        DeployTool.Run(toolDir, "--target=UnDeploy");

        Assert.False(File.Exists($"/etc/systemd/system/Alarm-{_client}-3.service"));
        Assert.Equal(0, MainPid($"Alarm-{_client}-3"));
        // After the unit is gone, Status still runs from the release folder and reports
        // Unspecified.
        Assert.Contains("Status: Unspecified", Status(toolDir));
    }

    [Fact]
    public void AFolderOutsideProductsIsReportedInvalid()
    {
        // Alarm-3/Deploy lies directly under the root, not under products/<client>.
        var toolDir = Path.Combine(_root, "Alarm-3", "Deploy");
        Directory.CreateDirectory(toolDir);

        foreach (var target in new[] { "Deploy", "Status" })
        {
            // The tool runs from its build folder, with --basePath naming the release folder. Both
            // targets must report the folder invalid without the generic error message.
            var output = DeployTool.Run(DeployTool.BuildDir, "--target=" + target, "--basePath=" + Path.GetDirectoryName(toolDir));
            Assert.Contains("Verzeichnis ist ungültig", output);
            Assert.DoesNotContain("An error occurred", output);
        }
    }
}
