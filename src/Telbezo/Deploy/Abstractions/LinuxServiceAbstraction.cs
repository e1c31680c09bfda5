/*
 * Manages systemd services on Linux by running systemctl, lsof and id through the Cake context and
 * by writing unit files under /etc/systemd/system. Service lists come from two systemctl queries:
 * list-units gives the state of loaded units, and list-unit-files gives installed names. Both are
 * filtered by the client part that RegexHelpers.ParseArtifactName extracts from each name. Install
 * writes the unit file and then reloads systemd. Start and enable, or disable and stop, run as
 * separate systemctl calls in a fixed order.
 */
using System.Text.RegularExpressions;
using Deploy;

namespace Telbezo.Deploy.Abstractions;

using Cake.Common.Diagnostics;
using Cake.Core;
using Helper;

public class LinuxServiceAbstraction : ISystemServiceAbstraction
{
    /// <summary>
    /// Static, so one cached answer is shared by every instance; null until IsElevated first runs.
    /// </summary>
    private static bool? _isElevated;

    public LinuxServiceAbstraction(ICakeContext context)
    {
        _context = context;
    }

    public async Task<(string ServiceName, string Artefact, ServiceState ServiceState)[]> GetAllServices(string client)
    {
        var allServices = await this.GetAllServices_Linux(client);
        var stopped = await this.GetAllServices_LinuxStopped(client);
        // Names come from both queries, so an installed unit that isn't loaded is still listed.
        var  names = allServices.Select(x => x.Name).Union(stopped).Distinct().ToList();
        _context.Verbose("{0} services found", names.Count);
        // A name that is missing from list-units gets the default tuple back from FirstOrDefault,
        // and is then reported as (name, name, Stopped).
        return names.Select(x => allServices.Where(r => r.Name == x).FirstOrDefault() is var svc && svc != default((string, string, ServiceState)) ? svc: (x, x, ServiceState.Stopped)).ToArray();
    }

    public async Task<bool> InstallService(InstallServiceSettings settings)
    {
        // Sets the execute bit on the binary so systemd can start it through ExecStart.
        await _context.RunProcess(new RunProcessConfig("chmod +x", settings.Executable)
            .WithSudo());

        var serviceFilename = "/etc/systemd/system/" + settings.ServiceName + ".service";
        // Only the first parsed part is used, to decide whether the unit gets the worker start
        // delay.
        var (name, _, _, _, _, _, _) =
            RegexHelpers.ParseArtifactName(settings.ServiceName);
        var unitFile = GetUnitFile(settings.ServiceName, settings.Executable,
            new FileInfo(settings.Executable).Directory.FullName, DeployConstants.IsWorker(name));
        // The unit file is rewritten only when its text differs, and File.WriteAllText needs this
        // process itself to have write access to /etc/systemd/system.
        if (File.Exists(serviceFilename))
        {
            // compare
            var cur = File.ReadAllText(serviceFilename);
            if (!unitFile.Equals(cur))
            {
                _context.Verbose("replacing " + serviceFilename);
                File.WriteAllText(serviceFilename, unitFile);
            }
        }
        else
        {
            _context.Verbose("creating " + serviceFilename);
            File.WriteAllText(serviceFilename, unitFile);
        }

        // Runs even when nothing changed, so systemd always reads the current unit file.
        await _context.RunProcess(new RunProcessConfig("systemctl", "daemon-reload")
            .WithSudo());
        return true;
    }

    /// <summary>
    /// With StartLimitBurst=3 in StartLimitIntervalSec=400 and RestartSec=20, systemd stops
    /// restarting after three starts within 400 seconds; Type=notify means the executable must
    /// report readiness to systemd, and workers wait 5 seconds before starting.
    /// </summary>
    private static string GetUnitFile(string serviceName, string execstart, string workdir, bool isForWorker)
    =>$@"[Unit]
Description={serviceName}
StartLimitIntervalSec=400
StartLimitBurst=3

[Service]
User=root
Group=root
Type=notify
WorkingDirectory={workdir}
ExecStart={execstart}
Restart=always
RestartSec=20
{(isForWorker ? "ExecStartPre=/bin/sleep 5" : "")}
[Install]
WantedBy=multi-user.target";

    private async Task<(string Name, string DisplayName, ServiceState State)[]> GetAllServices_Linux(string client)
    {
        var result = new List<(string, string, ServiceState)>();

        RunProcessConfig config = new RunProcessConfig("systemctl",
                "list-units", "-t service", "--full", "--no-pager", "--no-legend", $"*-{client}*.service")
            {
                AsSudo = true,
                OutputHandler = o =>
                {
                    if (string.IsNullOrEmpty(o))
                    {
                        return;
                    }

                    // systemctl puts a leading ● marker on some units, which would otherwise
                    // become the first column.
                    if (o.StartsWith('●'))
                    {
                        o = o.Substring(1);
                    }

                    // The columns are UNIT LOAD ACTIVE SUB, so for "x-client-3.service loaded
                    // active running" columns[3] is "running".
                    var columns = o.Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries);
                    var name = columns[0].Replace(".service", ""); // Alarm-client-3-pre
                    var (_, _, _, serviceClient, _, _, _) = RegexHelpers.ParseArtifactName(name);
                    // The glob can match longer client names, so the parsed client is compared
                    // exactly.
                    if (serviceClient == client)
                    {
                        var state = ServiceStateParser.Parse(columns[3]);
                        result.Add((name, name, state));
                    }

                    return;
                }
            };
  
        await _context.RunProcess(config);
        return result.ToArray();
    }

    private async Task<string[]> GetAllServices_LinuxStopped(string client)
    {
        var result = new List<string>();
        RunProcessConfig config = new RunProcessConfig("systemctl",
                "list-unit-files", "-t service", "--full", "--no-pager", "--no-legend", $"*-{client}*.service")
            {
                AsSudo = true,
                OutputHandler = (string o) =>
                {
                    if (string.IsNullOrEmpty(o))
                    {
                        return;
                    }

                    if (o.StartsWith('●'))
                    {
                        o = o.Substring(1);
                    }

                    // Only the unit name is kept; a name that has no match in list-units is marked
                    // Stopped by GetAllServices.
                    var columns = o.Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries);
                    var name = columns[0].Replace(".service", ""); // Alarm-client-3-pre
                    var (_, _, _, serviceClient, _, _, _) = RegexHelpers.ParseArtifactName(name);
                    if (serviceClient == client)
                    {
                        result.Add(name);
                    }

                    return;
                }
            };
   
        await _context.RunProcess(config);
        return result.ToArray();
    }


    public async Task<bool> StartService(string serviceName)
    {
        // Starting comes before enabling, and enabling hooks the unit into multi-user.target so
        // that it also starts at boot.
        await _context.RunProcess(new RunProcessConfig("systemctl", "start", serviceName)
            .WithSudo());
        await _context.RunProcess(new RunProcessConfig("systemctl", "enable", serviceName)
            .WithSudo());

        return true;
    }

    public async Task<bool> RestartService(string serviceName)
    {
        await _context.RunProcess(new RunProcessConfig("systemctl", "restart", serviceName)
            .WithSudo());
        return true;
    }

    public async Task<bool> StopService(string serviceName)
    {
        // Disabling comes first, so the unit is not started again at boot even if the stop fails.
        await _context.RunProcess(new RunProcessConfig("systemctl", "disable", serviceName)
            .WithSudo());
        await _context.RunProcess(new RunProcessConfig("systemctl", "stop", serviceName)
            .WithSudo());
        return true;
    }

    public async Task<bool> UninstallService(string serviceName)
    {
        // Only the unit file is removed; the service is not stopped here.
        var files =
            new string[] { $"/etc/systemd/system/{serviceName}.service" };
        foreach (var f in files)
        {
            if (File.Exists(f))
            {
                _context.Verbose("remove {0}", f);
                await _context.RunProcess(new RunProcessConfig("rm", f)
                    .WithSudo());
            }
        }

        await _context.RunProcess(new RunProcessConfig("systemctl", "daemon-reload")
            .WithSudo());
        // Clears any failed state systemd still holds for removed units.
        await _context.RunProcess(new RunProcessConfig("systemctl", "reset-failed")
            .WithSudo());

        return true;
    }

    public async Task<int> GetProcessId(string servicename)
    {
        var result = 0;
        // --value prints the bare MainPID number; result stays 0 when no output line parses as an
        // integer.
        RunProcessConfig config = new RunProcessConfig("systemctl", "show", "--property MainPID", "--value", servicename)
        {
            OutputHandler = o =>
            {
                if (int.TryParse(o, out int pid))
                {
                    result = pid;
                }
            }
        };
        
        await _context.RunProcess(config);
        return result;
    }

    public async Task<string[]> GetPorts(int processId)
    {
        // Captures the address and port before "(LISTEN)", for example "*:8080" from a TCP line.
        var pattern = new Regex(@"TCP\s+(?<port>(.*)?:\d+)\s+\(LISTEN\)");
        var result = new List<string>();
        // -P keeps ports numeric, so the regex can match digits after the colon.
        RunProcessConfig config = new RunProcessConfig("lsof", $"-p {processId}", "-P")
        {
            AsSudo = true,
            OutputHandler = o =>
            {
                if (!string.IsNullOrEmpty(o))
                {
                    var m = pattern.Match(o);
                    if (m.Success)
                    {
                        result.Add(m.Groups["port"].Value);
                    }
                }
            }
        };
       
        await _context.RunProcess(config);

        var portPattern = new Regex(@":\d+$");

        // The sort is by the ":port" suffix as a string, so ":10000" comes before ":8080".
        return result
            .OrderBy(x => portPattern.Match(x).Value)
            .ToArray();
    }

    public Task<bool> SetFirewall(string name, string tcpPorts)
        => throw new NotImplementedException("braucht es das?");

    public async Task<bool> IsElevated()
    {
        if (!_isElevated.HasValue)
        {
            var isRoot = false;
            var config = new RunProcessConfig("id", "-u")
            {
                OutputHandler = o =>
                {
                    // id -u prints 0 for root, and any line with 0 marks the process as elevated.
                    isRoot = isRoot || o == "0"; // root
                }
            };
          
            await _context.RunProcess(config);
            _isElevated = isRoot;
            return isRoot;
        }

        return _isElevated.Value;
    }

    private readonly ICakeContext _context;

    // https://helpmanual.io/help/systemctl/
    // https://stackoverflow.com/questions/32888175/systemd-service-limits-how-to-allow-service-auto-restart-for-maximum-5-times

    public Task<string> GetHostsFilename()
    {
        return Task.FromResult("/etc/hosts");
    }
}
