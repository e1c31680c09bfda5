/*
 * Implements the service abstraction on Windows. WMI queries list services and read their process
 * ids. PowerShell commands, run through the Cake context, report listening TCP ports and read or
 * replace firewall rules. Each PowerShell run's output is collected line by line and then parsed
 * as JSON or joined, depending on the caller. GetProcessId feeds GetPorts, which follows an nssm
 * wrapper down to its worker child before it queries ports. Installation refuses to run unless the
 * process is elevated, and that check is computed once and cached.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Deploy;
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telbezo.Deploy.Helper;


namespace Telbezo.Deploy.Abstractions;

public partial class WindowsServiceAbstraction : ISystemServiceAbstraction
{
    /// <summary>
    /// Cake context used to log errors and to run each PowerShell command.
    /// </summary>
    ICakeContext _context;

    public WindowsServiceAbstraction(ICakeContext context)
    {
        _context = context;
    }

    public Task<(string ServiceName, string Artefact, ServiceState ServiceState)[]> GetAllServices(string client)
    {
        var result = new List<(string ServiceName, string Artefact, ServiceState ServiceState)>();

        // Every installed service is read, and filtering happens afterwards on the executable
        // path.
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service");
        using var services = searcher.Get();

        foreach (ManagementObject mo in services.Cast<ManagementObject>())
        {
            var pathName = mo["PathName"]?.ToString();
            // This is a quick prefilter: the path must contain a products directory followed by a
            // directory named after the client, with either kind of slash, e.g.
            // C:\apps\products\x\svc\svc.exe for client x.
            if (pathName != null && Regex.Match(pathName, @".*[/\\]products[/\\]" + client + @"[/\\].*").Success)
            {
                var parsed = RegexHelpers.ParseDirectory(new FileInfo(pathName).Directory!);
                // ParseDirectory works on the executable's folder, and only entries whose parsed
                // client equals the requested one exactly are kept, so the regex only narrows the
                // candidates.
                if (parsed.client == client)
                {
                    // A missing Name becomes an empty string, and a missing State is parsed from
                    // an empty string.
                    result.Add((mo["Name"]?.ToString() ?? string.Empty, parsed.GetName(), ServiceStateParser.Parse(mo["State"]?.ToString() ?? string.Empty)));
                }
            }
        }

        return Task.FromResult(result.ToArray());
    }

    public async Task<bool> InstallService(InstallServiceSettings settings)
    {
        // Elevation is checked before the settings type, so an unelevated call fails with the
        // administrator message whatever settings it gets.
        if (!await IsElevated())
        {
            _context.Error("Process needs to run as administrator!");
            return false;
        }

        if (settings is not InstallWindowsServiceSettings s)
        {
            _context.Error("Settings needs to be of type InstallWindowsServiceSettings!");
            return false;
        }

        // When both flags are set, NSSM wins and Topshelf is never tried.
        if (s.UseNssm)
        {
            return await InstallServiceWithNssm(s);
        }

        if (s.UseTopshelf)
        {
            return await InstallServiceWithTopshelf(s);
        }
        
        return await InstallService(s);
    }

    public async Task<bool> RestartService(string serviceName)
    {
        // The stop result is ignored; the returned value reflects only the start.
        await StopService(serviceName);

        await Task.Delay(250); // Small timeout between

        return await StartService(serviceName);
    }

    /// <summary>
    /// Static, so the administrator check runs once per process and all instances share the answer.
    /// </summary>
    private static bool? _isElevated = null;

    public Task<bool> IsElevated()
    {
        if (_isElevated == null)
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            _isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        return Task.FromResult(_isElevated!.Value);
    }

    public Task<int> GetProcessId(string serviceName)
    {
        int processId = 0;
        var service = new ManagementObject("Win32_service.Name='" + serviceName + "'");

        try
        {
            // WMI reports ProcessId as a uint, so it is unboxed as uint before being narrowed to
            // int.
            processId = (int)((uint)service.GetPropertyValue("ProcessId"));
        }
        catch
        {
            // Any failure, such as no service with that name, gives 0, which GetPorts answers with
            // an empty list.
            return Task.FromResult(0);
        }

        return Task.FromResult(processId);
    }

    /// <summary>
    /// Fills dict with each process id and its listening endpoints for all processes in one
    /// PowerShell call, rather than one call per process as in GetPorts.
    /// </summary>
    public async Task GetPidPortsDict(IDictionary<int, string[]> dict)
    {
        var sb = new StringBuilder();

        var config = new RunProcessConfig("powershell.exe",
            "Get-NetTCPConnection",
            "-State Listen",
            "| ForEach-Object {$p = (Get-Process -Id $_.OwningProcess -ErrorAction Ignore);New-Object -TypeName psobject -Property @{ \"LocalPort\" = $_.LocalPort; \"PID\" = $p.Id; \"ProcessName\" = $p.Name; \"LocalAddress\" = $_.LocalAddress}}",
            "| Where-Object { $_.PID }",
            "| ConvertTo-Json")
        { OutputHandler = (o) => { sb.AppendLine(o); } };


        await _context.RunProcess(config);

        var output = sb.ToString();
        // Output that begins with the cmdlet name is taken as PowerShell echoing an error, and
        // nothing is added.
        if (output.StartsWith("Get-NetTCPConnection"))
            return;
        if (output.StartsWith("Get-Process"))
            return;

        // Only output containing '[' is parsed, so a single-object result adds no entries.
        if (output.Contains('['))
        {
            var lines = JsonSerializerExtensions.DeserializeAnonymousType(output, new[] { new { LocalPort = 0, PID = 0, ProcessName = "", LocalAddress = "" } }, null);
            if (lines == null)
                return;

            foreach (var line in lines)
            {
                // Each PID is handled at its first row, which gathers all of its rows. Later rows
                // for the same PID, and PIDs already in dict, are skipped, so existing entries are
                // never overwritten.
                if (dict.ContainsKey(line.PID))
                    continue;

                var ports = lines.Where((x) => x.PID == line.PID)
                    .Where((x) => IsListed(x.LocalAddress))
                    .OrderBy((x) => x.LocalPort)
                    .Select((x) => ToEndpoint(x.LocalAddress, x.LocalPort)).ToArray();

                dict.Add(line.PID, ports);
            }
        }
    }


    public async Task<string[]> GetPorts(int processId)
    {
        if (processId == 0)
            return [];
        
        var process = Process.GetProcessById(processId);
        // A service wrapped by nssm listens through its child process, so the ports of the first
        // child other than conhost are returned, found recursively.
        if ("nssm".Equals(process.ProcessName, StringComparison.OrdinalIgnoreCase))
        {
            var childProcess = process.GetChildProcesses().Where((x) => !x.ProcessName.Equals("conhost", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (childProcess != null)
            {
                return await GetPorts(childProcess.Id);
            }

            return [];
        }

        var sb = new StringBuilder();

        var config = new RunProcessConfig("powershell.exe",
                "Get-NetTCPConnection",
                $"-OwningProcess {processId}",
                "-State Listen",
                "| Select LocalAddress, LocalPort",
                "| ConvertTo-Json")
        { OutputHandler = (o) => { sb.AppendLine(o); } };

        await _context.RunProcess(config);

        var output = sb.ToString();
        if (output.StartsWith("Get-NetTCPConnection"))
            return [];

        if (output.Contains('['))
        {
            var lines = JsonSerializerExtensions.DeserializeAnonymousType(output, new[] { new { LocalAddress = "", LocalPort = 0 } }, null);
            if (lines == null)
                return [];

            var ports = lines.Where((x) => IsListed(x.LocalAddress))
                .OrderBy((x) => x.LocalPort)
                .Select((x) => ToEndpoint(x.LocalAddress, x.LocalPort)).ToArray();

            return ports;
        }
        else
        {
            // ConvertTo-Json emits a bare object for a single connection; it gets the same address
            // filter and :: mapping as a list.
            var connection = JsonSerializerExtensions.DeserializeAnonymousType(output, new { LocalAddress = "", LocalPort = 0 }, null);
            if (connection == null || !IsListed(connection.LocalAddress))
                return [];

            return [ToEndpoint(connection.LocalAddress, connection.LocalPort)];
        }
    }

    // regex to match ipv4
    private static readonly Regex Ipv4Pattern = new(@"^(?:[0-9]{1,3}\.){3}[0-9]{1,3}$");

    /// <summary>
    /// Only IPv4 addresses and "::" are listed.
    /// </summary>
    private static bool IsListed(string address)
        => !string.IsNullOrEmpty(address) && (address == "::" || Ipv4Pattern.IsMatch(address));

    /// <summary>
    /// "::" is shown as 0.0.0.0, e.g. "0.0.0.0:80".
    /// </summary>
    private static string ToEndpoint(string address, int port)
        => (address == "::" ? "0.0.0.0" : address) + ":" + port;

    public async Task<bool> SetFirewall(string name, string tcpPorts)
    {
        var existing = await GetTcpPort(name);
        // This is a plain string match against the rule's ports joined by commas, so requesting
        // "80, 443" when "80,443" exists removes and re-adds the rule.
        if (existing == tcpPorts)
            return true;

        if (!string.IsNullOrEmpty(existing))
        {
            // Here existing is non-empty and differs from tcpPorts, so the old rule is removed; a
            // null or empty tcpPorts therefore just deletes the rule.
            if (existing != (tcpPorts ?? string.Empty))
                await RemoveTcpPort(name);
        }

        if (!string.IsNullOrEmpty(tcpPorts))
            await AddTcpPort(name, tcpPorts);

        // Returns true on every path.
        return true;
    }

    private static string QuotePowerShell(string value)
    {
        // Wraps the value in single quotes and doubles every single-quote character, including the
        // typographic ones PowerShell also accepts, e.g. it's becomes 'it''s'; null becomes ''.
        return "'" + Regex.Replace(value ?? string.Empty, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
    }

    private async Task<string> GetTcpPort(string name)
    {
        var ports = new List<string>();

        // Errors from Get-NetFirewallRule are discarded, so a missing rule yields no lines and an
        // empty string; each output line is one port.
        var config = new RunProcessConfig("powershell.exe",
            "(Get-NetFirewallRule -DisplayName " + QuotePowerShell(name) + " 2> $null) | Get-NetFirewallPortFilter | select -ExpandProperty LocalPort")
        {
            OutputHandler = ((o) => { ports.Add(o); })
        };

        await _context.RunProcess(config);

        return string.Join(",", ports);
    }

    private async Task RemoveTcpPort(string name)
    {
        var cmd = $"Remove-NetFirewallRule -DisplayName {QuotePowerShell(name)}";

        var config = new RunProcessConfig("powershell.exe", cmd);

        await _context.RunProcess(config);
    }

    private async Task AddTcpPort(string name, string ports)
    {
        // Each comma-separated port is trimmed and quoted separately, e.g. "80, 443" becomes
        // '80','443'.
        var portList = string.Join(",", ports.Split(',').Select((p) => QuotePowerShell(p.Trim())));

        var cmd = $"New-NetFirewallRule -DisplayName {QuotePowerShell(name)} -Direction Inbound -LocalPort {portList} -Protocol TCP -Action Allow";

        var config = new RunProcessConfig("powershell.exe", cmd);

        await _context.RunProcess(config);
    }

    public Task<string> GetHostsFilename()
    {
        // If windir is unset, the null concatenates as empty, giving \System32\drivers\etc\hosts.
        return Task.FromResult(Environment.GetEnvironmentVariable("windir") + @"\System32\drivers\etc\hosts");
    }
}
