using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Deploy.Tests;

/// <summary>
/// Runs the built tool the way a user does, from a release's Deploy/ folder.
/// </summary>
public static class DeployTool
{
    /// <summary>
    /// The tool's build output, src/Deploy/bin/&lt;configuration&gt;/net10.0.
    /// </summary>
    public static string BuildDir { get; } = FindBuildDir();

    private static string FindBuildDir()
    {
        var testDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var configuration = testDir.Parent!.Name;
        var dir = testDir;
        while (!File.Exists(Path.Combine(dir!.FullName, "src/Deploy/Deploy.csproj")))
        {
            dir = dir.Parent;
        }
        return Path.Combine(dir.FullName, "src/Deploy/bin", configuration, testDir.Name);
    }

    public static string Run(string toolDir, params string[] args)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(toolDir, "Deploy"))
        {
            WorkingDirectory = toolDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.Environment["NO_COLOR"] = "1";
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }

    /// <summary>
    /// A release folder products/&lt;client&gt;/&lt;release&gt; under a new root, with the tool in Deploy/
    /// and an executable named after the release that listens on the given port and adds a line
    /// to &lt;executable&gt;.starts each time it starts.
    /// </summary>
    public static string CreateRelease(string root, string client, string release, int port)
    {
        var releaseDir = Path.Combine(root, "products", client, release);
        Directory.CreateDirectory(Path.Combine(releaseDir, "Deploy"));
        foreach (var file in Directory.GetFiles(BuildDir))
        {
            File.Copy(file, Path.Combine(releaseDir, "Deploy", Path.GetFileName(file)), true);
        }

        var executable = Path.Combine(releaseDir, release.Split('-', '_')[0]);
        File.WriteAllText(executable, $"""
            #!/usr/bin/env python3
            import socket, time
            open(__file__ + '.starts', 'a').write('start\n')
            s = socket.socket()
            s.bind(('127.0.0.1', {port}))
            s.listen()
            while True: time.sleep(1)
            """);
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return Path.Combine(releaseDir, "Deploy");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewRoot() => Directory.CreateTempSubdirectory("deploy-test").FullName;
}
