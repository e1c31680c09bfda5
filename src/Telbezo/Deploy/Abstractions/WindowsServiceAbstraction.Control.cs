using Cake.Common.Diagnostics;
using Deploy;

namespace Telbezo.Deploy.Abstractions;

/// <summary>
/// Service control through sc.exe, nssm.exe or the Topshelf executable's own install command.
/// </summary>
public partial class WindowsServiceAbstraction
{
    public async Task<bool> StartService(string serviceName)
        => await RunServiceCommand(new RunProcessConfig("sc.exe", "start", serviceName));

    public async Task<bool> StopService(string serviceName)
        => await RunServiceCommand(new RunProcessConfig("sc.exe", "stop", serviceName));

    public async Task<bool> UninstallService(string serviceName)
        => await RunServiceCommand(new RunProcessConfig("sc.exe", "delete", serviceName));

    private async Task<bool> InstallService(InstallWindowsServiceSettings s)
    {
        // sc.exe wants each option as "name=" followed by a separate value, so the space after
        // "binPath=" and "start=" must stay.
        List<string> parameters = ["create", s.ServiceName, $"binPath= \"{s.Executable}\"", "start= auto"];
        if (!string.IsNullOrEmpty(s.Username))
        {
            parameters.Add($"obj= \"{s.Username}\"");
            // A password is passed only together with a user name; without a user name sc.exe uses
            // its default account.
            if (!string.IsNullOrEmpty(s.Password))
            {
                parameters.Add($"password= \"{s.Password}\"");
            }
        }

        return await RunServiceCommand(new RunProcessConfig("sc.exe", [.. parameters]));
    }

    private async Task<bool> InstallServiceWithNssm(InstallWindowsServiceSettings s)
    {
        // If install fails, the directory and account settings are not attempted.
        if (!await RunServiceCommand(new RunProcessConfig("nssm.exe", "install", s.ServiceName, $"\"{s.Executable}\"")))
        {
            return false;
        }

        // The result of setting AppDirectory is not checked; only install and the account setting
        // decide the return value.
        await RunServiceCommand(new RunProcessConfig("nssm.exe", "set", s.ServiceName, "AppDirectory", $"\"{new FileInfo(s.Executable).DirectoryName}\""));
        if (!string.IsNullOrEmpty(s.Username))
        {
            // The password is passed quoted even when empty.
            return await RunServiceCommand(new RunProcessConfig("nssm.exe", "set", s.ServiceName, "ObjectName", $"\"{s.Username}\"", $"\"{s.Password}\""));
        }

        return true;
    }

    private async Task<bool> InstallServiceWithTopshelf(InstallWindowsServiceSettings s)
    {
        List<string> parameters = ["install", $"-servicename:\"{s.ServiceName}\"", "--autostart"];
        if (!string.IsNullOrEmpty(s.Username))
        {
            parameters.Add($"-username:\"{s.Username}\"");
            // Topshelf gets a password argument whenever a user name is set, even an empty one.
            parameters.Add($"-password:\"{s.Password}\"");
        }

        return await RunServiceCommand(new RunProcessConfig(s.Executable, [.. parameters]));
    }

    /// <summary>
    /// sc.exe, nssm.exe and Topshelf name a failure in their output ("[SC] OpenService FAILED
    /// 1060", "Error ...", "... failed"), so any such line counts as failure.
    /// </summary>
    private async Task<bool> RunServiceCommand(RunProcessConfig config)
    {
        var failed = false;
        // Once a line has matched, failed stays true for all later lines.
        config.OutputHandler = o => failed = failed || o.Contains("FAILED", StringComparison.OrdinalIgnoreCase) || o.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
        await _context.RunProcess(config);
        if (failed)
        {
            // Only the program and its first parameter, the verb such as "start", are named in the
            // warning.
            _context.Warning("{0} {1} failed", config.FileName, config.Parameters.FirstOrDefault());
        }
        return !failed;
    }
}
