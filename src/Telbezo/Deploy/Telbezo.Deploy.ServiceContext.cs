/*
 * Extension methods on the Cake context that find, install and start OS services for a client and
 * run external processes. Service listings and port lookups are memoized in static dictionaries
 * keyed by client, service name or process id. ClearServicesCache empties all three and is called
 * after a stop, uninstall or install, so later lookups read fresh state. InstallTdService drives
 * the main flow: it parses the executable's directory into name, client, version, detail and
 * canary, and finds a matching service through GetTdService. It can stop and uninstall that
 * service, installs through the abstraction chosen by GetServiceAbstraction, then polls until the
 * new service leaves the stopped state. The Windows user and group helpers all go through
 * RunProcess, which runs a command via CliWrap and feeds cleaned output lines to a callback.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Core.IO;
using Deploy;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Telbezo.Deploy.Abstractions;
using static Telbezo.Deploy.Helper.RegexHelpers;

namespace Telbezo.Deploy
{
    public static class TelbezoServiceContextExtensions
    {
        /// <summary>
        /// Per-client result of GetAllServices. Entries stay until ClearServicesCache, so a listing
        /// taken before an install does not show the new service until then.
        /// </summary>
        private static readonly Dictionary<string, (string name, string artefact, ServiceState state)[]> getAllServicesCache = [];
        /// <summary>
        /// Ports per service name, filled by GetServicePortsCached only when the service has a
        /// positive process id.
        /// </summary>
        private static readonly Dictionary<string, string[]> servicePortsCache = [];
        /// <summary>
        /// Ports per process id, filled in one bulk call by the Windows abstraction whenever the
        /// dictionary is empty; it is not filled on other platforms.
        /// </summary>
        private static readonly Dictionary<int, string[]> servicePidPortCache = [];
        /// <summary>
        /// Returns the cached listing for the client and queries the abstraction only on a miss. An
        /// empty result is cached too, so it is not retried until the cache is cleared.
        /// </summary>
        public static async Task<(string name, string artefact, ServiceState state)[]> GetAllServicesCached(this ICakeContext context, string client)
        {
            if (!getAllServicesCache.TryGetValue(client, out var services))
            {
                services = await context.GetServiceAbstraction().GetAllServices(client).ConfigureAwait(false);
                getAllServicesCache.TryAdd(client, services);
            }
            return services;
        }

        public static async Task<string[]> GetServicePortsCached(this ICakeContext context, string serviceName)
        {
            // When the pid is 0 or less, nothing is added, so that service is queried again on
            // every call and yields an empty array.
            if (!servicePortsCache.ContainsKey(serviceName))
            {
                var serviceAbstraction = context.GetServiceAbstraction();
                var pid = await serviceAbstraction.GetProcessId(serviceName).ConfigureAwait(false);
                if (pid > 0)
                {
                    // On Windows the pid-to-ports map for all processes is loaded only while the
                    // map is empty, then reused for each later service.
                    if (serviceAbstraction is WindowsServiceAbstraction windowsAbstraction && servicePidPortCache.Count == 0)
                    {
                        await windowsAbstraction.GetPidPortsDict(servicePidPortCache).ConfigureAwait(false);
                    }

                    if (servicePidPortCache.TryGetValue(pid, out var ports))
                    {
                        servicePortsCache.TryAdd(serviceName, ports);
                        return ports;
                    }

                    // Per-process query, used on other platforms and for pids that are missing
                    // from the Windows map.
                    var processPorts = await serviceAbstraction.GetPorts(pid).ConfigureAwait(false);

                    servicePortsCache.TryAdd(serviceName, processPorts);
                }
            }

            // Returns the cached ports, or an empty array when no positive pid was found.
            return servicePortsCache.TryGetValue(serviceName, out var myPorts) ? myPorts! : [];
        }

        public static void ClearServicesCache(this ICakeContext context)
        {
            getAllServicesCache.Clear();
            servicePortsCache.Clear();
            servicePidPortCache.Clear();
        }

        /// <summary>
        /// Both values are read as given; an argument that was not passed is not checked here.
        /// </summary>
        public static (string username, string password) GetUsernameAndPassword(this ICakeContext context)
        {
            var username = context.Arguments.GetArgument("username");
            var password = context.Arguments.GetArgument("password");
            return (username, password);
        }

        /// <summary>
        /// Get deploy directory for all services for this client, e.g. /telbezo/agenten01/services
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static DirectoryPath GetServiceBaseDir(this ICakeContext context)
        {
            // An explicit basePath wins only if that directory exists. Otherwise the parent of the
            // tool's own directory is used, e.g. a tool in /telbezo/agenten01/services/deploy
            // gives /telbezo/agenten01/services.
            var optionPath = context.Arguments.GetArgument("basePath");
            if (!string.IsNullOrEmpty(optionPath) && Directory.Exists(optionPath))
            {
                return new DirectoryPath(optionPath);
            }
            var toolDir = new DirectoryPath(AppContext.BaseDirectory);
            // DirectoryInfo resolves the '..' segment, so the returned path is normalized.
            var parentDir = new DirectoryInfo(toolDir.Combine("..").FullPath);
            return new DirectoryPath(parentDir.FullName);
        }
        /// <summary>
        /// Get base directory for product-specific client of this Telbezo installation, e.g. /telbezo/agenten01
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static DirectoryPath GetClientBaseDir(this ICakeContext context)
        {
            var di = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the tool directory until the parent's name equals
            // DeployConstants.PathOfProducts, compared case-insensitively, stopping on the
            // directory directly below that folder.
            while (di.Parent != null && !DeployConstants.PathOfProducts.Equals(di.Parent.Name, StringComparison.OrdinalIgnoreCase))
            {
                di = di.Parent; 
            }
            // Reaching the root means no such folder was found, so the parent of GetServiceBaseDir
            // is used instead, e.g. /telbezo/agenten01/services yields /telbezo/agenten01.
            if (di.Parent==null)
            {
                di = new DirectoryInfo(context.GetServiceBaseDir().Combine("..").FullPath);
            } 
            
            // Only a fallback that itself lands on a filesystem root ends here, and callers then
            // receive null.
            if (di.Parent == null)
            {
                context.Warning("Cannot get GetClientBaseDir!");
                return null;
            }
            context.Verbose("GetClientBaseDir: {0}", di.FullName);
            return (DirectoryPath)di.FullName;
        }

        /// <summary>
        /// Resolves a file name relative to the services base directory.
        /// </summary>
        public static FilePath GetTdServiceFileFullPath(this ICakeContext context, string file)
        {
            return context.GetServiceBaseDir().CombineWithFilePath(file).FullPath;
        }



        /// <summary>
        /// Returns the first listed service whose parsed artefact has the given name and matches
        /// version and detail ('*' matches anything) and canary (empty matches anything). A default
        /// tuple with a null name means no match, which callers test with string.IsNullOrEmpty.
        /// </summary>
        public static async Task<(string name, string artefact, ServiceState state)> GetTdService(this ICakeContext context, string client, string name, string version, string detail, string canary)
        {
            if (string.IsNullOrEmpty(name))
            {
                context.Warning("GetTdService without name is not allowed!");
                return default;
            }
            context.Verbose("GetTdService {0}, {1}, {2}", client, name, version);
            var services = await context.GetAllServicesCached(client).ConfigureAwait(false);
            foreach (var service in services)
            {
                // Only name, version, detail and canary take part in matching; the parsed client
                // is not compared.
                var (aName, aBranch, aVersion, aClient, aDetail, aCanary, aType) = service.artefact.ParseArtifactName();

                if (aName == name)
                {
                    if (version == "*" || aVersion == version)
                    {
                        if (detail == "*" || aDetail == detail)
                        {
                            if (string.IsNullOrEmpty(canary) || aCanary == canary)
                            {
                                return service;
                            }
                        }
                    }
                }
                context.Verbose("skip ServiceName {0}", service.name);
            }
            return default;
        }

        /// <summary>
        /// Get all matching services
        /// </summary>
        /// <param name="context"></param>
        /// <param name="client"></param>
        /// <param name="name"></param>
        /// <param name="version"></param>
        /// <param name="canary"></param>
        /// <returns></returns>
        public static async Task<(string name, string artefact, ServiceState state)[]> GetTdServices(this ICakeContext context, string client, string? name, string? version, string canary)
        {
            var result = new List<(string name, string artefact, ServiceState state)>();
            if (string.IsNullOrEmpty(name))
            {
                context.Warning("GetTdService without name is not allowed!");
                return [];
            }
            if (string.IsNullOrEmpty(client))
            {
                context.Warning("GetTdService without client is not allowed!");
                return [];
            }
            context.Verbose("GetTdServices {0}, {1}, {2}", client, name, version);
            var services = await context.GetAllServicesCached(client).ConfigureAwait(false);
            foreach (var service in services)
            {
                if (string.IsNullOrEmpty(service.name))
                {
                    continue;
                }
                // Unlike GetTdService, this parses the service name rather than the artefact, and
                // services with an empty name are skipped before parsing.
                var (aName, aBranch, aVersion, aClient, aDetail, aCanary, aType) = service.name.ParseArtifactName();

                // After the guards, a name of '*' selects every service, and a version that is
                // empty or '*' matches any version. The canary is compared with == and has no
                // wildcard.
                if (string.IsNullOrEmpty(name) || name == "*" || aName == name)
                {
                    if (string.IsNullOrEmpty(version) || version == "*" || aVersion == version)
                    {
                        if (canary == aCanary)
                        {
                            result.Add(service);
                        }
                    }
                }
            }
            return [.. result];
        }

        /// <summary>
        /// Installs the executable as a service and returns the service name used, or an empty
        /// string when install or lookup fails. A missing file, a name that cannot be derived, or a
        /// same-named service without stopOther throws instead. Client, version, detail and canary
        /// come from the executable's directory, so the file must sit in a directory ParseDirectory
        /// can read.
        /// </summary>
        public static async Task<string> InstallTdService(this DeployContext context, string fileFullPath, string serviceName, bool stopOther, string userName = "", string password = "", bool startService = true)
        {
            context.Verbose("Service executable {0}", fileFullPath);
            var fi = new FileInfo(fileFullPath);
            if (!File.Exists(fileFullPath))
            {
                throw new Exception("File does not exists: " + fileFullPath);
            }

            var parts = fi.Directory.ParseDirectory();
            if (string.IsNullOrEmpty(serviceName))
            {
                serviceName = parts.GetName();
            }
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new Exception("failed to get servicename!");
            }
            // Searches with wildcards for version and detail, so an installed service of another
            // version for the same name, client and canary is found too.
            var existing = await context.GetTdService(parts.client, parts.name, "*", "*", parts.canary);
            if (!string.IsNullOrEmpty(existing.name))
            {
                // With stopOther, a running match is stopped even if its name differs, but it is
                // uninstalled only when it has the same service name. Without stopOther, a
                // same-named service aborts the install and a differently named one is left alone.
                if (stopOther)
                {
                    if (existing.state == ServiceState.Running)
                    {
                        context.Information("Stopping {0} (stopOther)", existing.name);
                        if (!await context.GetServiceAbstraction().StopService(existing.name).ConfigureAwait(false))
                        {
                            context.Error("failed to stop {0}", existing.name);
                        }

                        // Only this local copy of the tuple changes; the cache is cleared below so
                        // later lookups query the system again.
                        existing.state = ServiceState.Stopped;
                    }

                    if (existing.name == serviceName)
                    {
                        context.Information("Undeploy {0}", serviceName);
                        if (!await context.GetServiceAbstraction().UninstallService(serviceName).ConfigureAwait(false))
                        {
                            context.Error("failed to UninstallService {0}", serviceName);
                        }
                    }
                    context.ClearServicesCache();
                }
                else
                {
                    if (existing.name == serviceName)
                    {
                        context.Error("Service '{0}' already exits. Call UnDeploy first!", serviceName);
                        throw new Exception("Service alread exists!");
                    }
                }
            }
            context.Information("Installing service {0}, {1}", serviceName, fileFullPath);

            InstallServiceSettings settings;
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Nssm is used when any 'option' argument equals "Nssm", compared
                // case-insensitively.
                var useNssm = context.HasArgument("option") && context.Arguments<string>("option").Where(x => x.Equals("Nssm", StringComparison.OrdinalIgnoreCase)).Any();

                // When no user is given, the useVirtualAccount flag switches to the per-service
                // account NT SERVICE\<serviceName>; otherwise the user name stays empty.
                if (string.IsNullOrEmpty(userName))
                {
                    if (context.Arguments.HasArgument("useVirtualAccount"))
                    {
                        context.Verbose("use virtual account");
                        userName = $"NT SERVICE\\{serviceName}";
                    }
                }
                // A Topshelf.dll next to the executable marks it as Topshelf-hosted; this flag and
                // the Nssm flag go into the Windows settings.
                var topshelfPresent = fi.Directory?.GetFiles("Topshelf.dll").Length != 0;
                settings = new InstallWindowsServiceSettings(serviceName, fileFullPath, userName, password, useNssm, topshelfPresent);
            }
            else
            {
                // Installs on other platforms carry only the name and the executable path.
                settings = new InstallServiceSettings(serviceName, fileFullPath);
            }
            if (!await context.GetServiceAbstraction().InstallService(settings).ConfigureAwait(false))
            {
                context.Error("failed to install {0}", serviceName);
                return string.Empty;
            }

            // The listing cached before the install does not contain the new service, so the cache
            // must be cleared before looking it up.
            context.ClearServicesCache();

            // Unlike the wildcard search above, this uses the exact version and detail of the
            // installed files, so it finds the entry that was just installed.
            var (name, _, _) = await context.GetTdService(parts.client, parts.name, parts.version, parts.detail, parts.canary);
            if (string.IsNullOrEmpty(name))
            {
                context.Error("failed to find installed service {0}", serviceName);
                return string.Empty;
            }
            if (startService)
            {
                context.Verbose("Starting service {0}", serviceName);
                // A failed start is only logged; polling still runs.
                if (!await context.GetServiceAbstraction().StartService(serviceName))
                {
                    context.Error("failed to start {0}", serviceName);
                }
                // Stays in the loop while the state is Unspecified or Stopped, checking at most
                // six times with one second between checks. Any other state sets the counter to
                // 1000 to leave at once, e.g. Running on the second check exits after a single
                // sleep.
                var i = 0;
                while (true)
                {
                    i++;
                    // Each check clears the cache so the state is read fresh from the system.
                    context.ClearServicesCache();
                    var state = (await context.GetTdService(parts.client, parts.name, parts.version, parts.detail, parts.canary)).state;
                    context.Verbose("ServiceState is {0}", state);
                    switch (state)
                    {
                        case ServiceState.Unspecified:
                        case ServiceState.Stopped:
                            break;
                        case ServiceState.Running:
                        case ServiceState.Failed:
                        default:
                            i = 1000;
                            break;
                    }
                    if (i > 5)
                    {
                        break;
                    }
                    context.Verbose("sleep 1");
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }
            else
                context.Verbose("Skip starting service");

            // Returned even if starting failed or the service never left Stopped; only the log
            // shows that.
            return serviceName;
        }

        /// <summary>
        /// Creates a new abstraction on each call: Windows when Cake reports a Windows host, Linux
        /// for every other host.
        /// </summary>
        public static ISystemServiceAbstraction GetServiceAbstraction(this ICakeContext context)
        {
            if (context.IsRunningOnWindows())
            {
                return new WindowsServiceAbstraction(context);
            }
            return new LinuxServiceAbstraction(context);
        }

        /// <summary>
        /// Lists user accounts through a PowerShell CIM query written as JSON. Output lines are
        /// joined into one string and parsed as an array of Name/Domain objects. Non-Windows hosts
        /// and a null parse result give an empty array.
        /// </summary>
        public static async Task<(string username, string domain)[]> GetWindowsUsernames(this ICakeContext context)
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                var sb = new StringBuilder();

                var config = new RunProcessConfig("powershell.exe",
                        "Get-CimInstance", "Win32_UserAccount", "-Property 'Name', 'Domain'", "| select 'Name', 'Domain'", "| ConvertTo-Json")
                {
                    OutputHandler = o => sb.AppendLine(o)
                };

                await context.RunProcess(config);
                var users = JsonSerializerExtensions.DeserializeAnonymousType(sb.ToString(), new[] { new { Name = "", Domain = "" } }, null);
                if (users == null)
                {
                    return [];
                }

                return users.Select(user => (user.Name, user.Domain)).ToArray();
            }
            return [];
        }

        /// <summary>
        /// Creates the user with net.exe and passes the password as the secret, so it is masked in
        /// the verbose log. Success means the user now appears in GetWindowsUsernames, matched with
        /// case-sensitive ==; the process exit code is not used.
        /// </summary>
        public static async Task<bool> CreateWindowsUser(this ICakeContext context, string userName, string password)
        {
            var config = new RunProcessConfig("net.exe", "user", userName, password, "/ADD");
            await RunProcess(context, config, password);

            var users = (await context.GetWindowsUsernames()).Where(x => x.username == userName);
            return users.Any();
        }

        public static async Task RunProcess(this ICakeContext context, RunProcessConfig config)
        {
            await RunProcess(context, config, null);
        }

        /// <summary>
        /// Runs the command until it exits or config.CancelAfter elapses, gathering stdout and
        /// stderr lines in arrival order. A non-zero exit code only logs a warning. Exceptions,
        /// including cancellation, are logged and not thrown, so callers judge success from the
        /// output.
        /// </summary>
        private static async Task RunProcess(ICakeContext context, RunProcessConfig config, string? secret)
        {
            // NO_COLOR is set for the whole current process, so child processes inherit it and
            // tools that honour it print plain text.
            Environment.SetEnvironmentVariable("NO_COLOR", "1");
            var arguments = string.Join(" ", config.Parameters);
            if (!string.IsNullOrEmpty(secret))
            {
                // The secret is masked only in the logged text; the real value is still passed to
                // the process.
                arguments = arguments.Replace(secret, "***");
            }
            context.Verbose("RunProcess (sudo {0}): {1} {2} ({3})", config.AsSudo, config.FileName, arguments, config.WorkingDirectory);
            var parameters = new List<string>(config.Parameters);
            // On Windows the sudo request is switched off on the caller's config object, and the
            // command runs directly.
            if (config.AsSudo && context.IsRunningOnWindows())
            {
                context.Warning("todo elevated?");
                config.AsSudo = false;
            }
            if (config.AsSudo)
            {
                // With sudo, the real program becomes sudo's first argument, e.g. apt with install
                // x runs /usr/bin/sudo apt install x.
                parameters.Insert(0, config.FileName);
            }

            // Parameters are joined with single spaces into one argument string, so callers can
            // pass split arguments or whole command fragments as GetAdminGroupName does.
            // Validation is off, so a non-zero exit code does not throw.
            var command = CliWrap.Cli.Wrap(config.AsSudo ? "/usr/bin/sudo" : config.FileName)
                .WithArguments(string.Join(" ", parameters))
                .WithValidation(CliWrap.CommandResultValidation.None);

            if (!string.IsNullOrEmpty(config.WorkingDirectory))
            {
                command = command.WithWorkingDirectory(config.WorkingDirectory);
            }
            using var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(config.CancelAfter);

            var result = new List<string>();
            var error = new StringBuilder();
            try
            {
                await foreach (var cmdEvent in command.ListenAsync(cancellationTokenSource.Token))
                {
                    switch (cmdEvent)
                    {
                        case CliWrap.EventStream.StartedCommandEvent started:
                            context.Verbose("RunProcess started");
                            break;
                        case CliWrap.EventStream.StandardOutputCommandEvent stdOut:
                            result.Add(stdOut.Text);
                            break;
                        case CliWrap.EventStream.StandardErrorCommandEvent stdErr:
                            // Stderr lines go into the same output list as stdout and also into
                            // the error text used for the exit warning.
                            result.Add(stdErr.Text);
                            error.AppendLine(stdErr.Text);
                            break;
                        case CliWrap.EventStream.ExitedCommandEvent exited:
                            if (exited.ExitCode != 0)
                                context.Warning($"RunProcess [ERR]: {error}");
                            context.Verbose($"RunProcess exited ({exited.ExitCode})");
                            break;
                    }
                }
                // Only the first ten output lines are logged at verbose level.
                context.Verbose(string.Join(Environment.NewLine, result.Take(10)));

                if (config.OutputHandler != null)
                {
                    // Strips ANSI color escape sequences and NUL characters from each line. The
                    // handler is called once per line, only after the process has finished.
                    var r = new Regex(@"\x1b\[[0-9;]*m");
                    foreach (var o in result)
                    {
                        config.OutputHandler(r.Replace(o ?? string.Empty, "").Replace("\0", string.Empty));
                    }
                }
            }
            catch (Exception ex)
            {
                context.Error("RunProcessWithResult {0}, {1}", config.FileName, ex.GetBaseException().Message);
                context.Error(ex);
            }
        }

        /// <summary>
        /// Draws each character independently from the allowed set with a cryptographic random
        /// number generator; a length of 0 gives an empty string.
        /// </summary>
        public static string CreatePassword(this ICakeContext context, int length = 15)
        {
            var valid = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*?_-";

            var chars = new char[length];

            for (var i = 0; i < length; i++)
                chars[i] = valid[RandomNumberGenerator.GetInt32(0, valid.Length)];

            return new string(chars);
        }

        public static async Task<string> GetAdminGroupName(this ICakeContext context)
        {
            var admin = string.Empty;
            // The handler overwrites the value on each line, so the last output line is returned,
            // or an empty string when nothing is printed.
            var config = new RunProcessConfig("powershell.exe",
            @"get-localgroup | where {$_.SID -eq  \""S-1-5-32-544\""} | select -expandproperty Name")
            {
                OutputHandler = o => admin = o
            };

            await context.RunProcess(config);
            return admin;
        }

        public static async Task<bool> IsMemberOfLocalGroup(this ICakeContext context, string groupName, string userName)
        {
            var result = false;

            // Filters members whose name ends in a backslash plus the user name. The handler keeps
            // only the last line's result, e.g. output DOMAIN\svc for userName svc returns true.
            var config = new RunProcessConfig("powershell.exe",
            $"Get-LocalGroupMember {groupName} | where {{$_.Name -like \\\"*\\{userName}\\\"}} | select -ExpandProperty Name")
            {
                OutputHandler = o => result = o?.EndsWith(userName, StringComparison.OrdinalIgnoreCase) ?? false
            };

            await context.RunProcess(config);
            return result;
        }

        public static async Task AddToGroup(this ICakeContext context, string groupName, string userName)
        {
            // Does nothing when either name is empty; the outcome of net.exe is not checked.
            if (!string.IsNullOrEmpty(groupName) && !string.IsNullOrEmpty(userName))
            {
                var config = new RunProcessConfig("net.exe", $"localgroup {groupName} {userName} /add");
                await context.RunProcess(config);
            }
        }
    }
}
