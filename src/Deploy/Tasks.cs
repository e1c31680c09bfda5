/*
 * Cake Frosting tasks that inspect and control one deployed service and prepare the host it runs
 * on. The service's identity is parsed from the service base directory through RegexHelpers.
 * StatusTask.GetServiceName and StatusTask.GetStatusInfo are the shared lookups that Deploy,
 * Start, Restart, Restart2 and Stop build on. Start, Restart, StopOther and Stop hand the
 * resulting name to the service abstraction from DeployContext, and Deploy hands it to
 * InstallTdService. Each task that changes a service then calls ClearServicesCache, so later
 * cached lookups query again. The certificate tasks install trust roots or adjust private-key
 * permissions and never touch service state.
 */
namespace Deploy;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

using Cake.Common;
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;

using Telbezo.Deploy;
using Telbezo.Deploy.Helper;

using static Telbezo.Deploy.TelbezoServiceContextExtensions;

/// <summary>
/// Has no body of its own, so running the default target only runs VersionTask through the
/// dependency.
/// </summary>
[TaskName("Default")]
[IsDependentOn(typeof(VersionTask))]
public class DefaultTask : FrostingTask;

[TaskName("Status")]
public class StatusTask : AsyncFrostingTask<DeployContext>
{
    public override async Task RunAsync(DeployContext context)
    {
        // GetServiceName already logged an error when the directory did not parse, so the task
        // ends without printing a status line.
        if (string.IsNullOrEmpty(GetServiceName(context)))
        {
            return;
        }

        (string serviceName, ServiceState state, string[] ports, double cpu, double mem) = await GetStatusInfo(context);

        // When no installed service matched the artifact name, the name from GetStatusInfo is null
        // and only the state is printed.
        context.Verbose(string.IsNullOrEmpty(serviceName) ? "no service found" : "service found");

        var sbText = new StringBuilder();
        // Example: "Status: Running svc (80,443)". GetStatusInfo is called here without options,
        // so cpu and mem stay 0 and the usage part never appears from this task.
        sbText.Append($"Status: {state} ");
        if (!string.IsNullOrEmpty(serviceName))
        {
            sbText.Append($"{serviceName} ");
            if (ports.Length != 0)
            {
                sbText.Append($"({string.Join(",", ports)}) ");
            }

            if (cpu != 0 || mem != 0)
            {
                sbText.Append($"{cpu}% ");
                sbText.Append($"{mem}MB ");
            }
        }

        context.Information(sbText.ToString().TrimEnd());
    }

    /// <summary>
    /// Parses the base directory joined with the executable name, not the bare base directory that
    /// GetStatusInfo parses. A "serviceName" argument, when given, replaces the derived name. An
    /// empty result means the component or config name could not be parsed.
    /// </summary>
    internal static string GetServiceName(DeployContext context)
    {
        var dirInfo = new DirectoryInfo(Path.Combine(context.GetServiceBaseDir().FullPath, context.GetServiceExecutable()));

        var parsedDirectory = RegexHelpers.ParseDirectory(dirInfo);
        (string componentName, _, _, string configName, _, _) = parsedDirectory;

        if (string.IsNullOrEmpty(componentName) || string.IsNullOrEmpty(configName))
        {
            context.Error("Verzeichnis ist ungültig: {0}", dirInfo);
            return string.Empty;
        }

        var serviceName = context.Arguments.GetArgument("serviceName");
        serviceName = string.IsNullOrEmpty(serviceName) ? RegexHelpers.GetName(parsedDirectory) : serviceName;
        return serviceName;
    }

    /// <summary>
    /// Looks the service up by artifact name within its config. Ports are fetched only for a
    /// running service, and CPU and memory only when options ask for them on Windows. With no
    /// match, the name is null and everything else keeps its default.
    /// </summary>
    internal static async Task<(string serviceName, ServiceState state, string[] ports, double cpu, double mem)> GetStatusInfo(DeployContext context, StatusOptions options = default)
    {
        // options.ServiceBaseDir, when set, overrides the context's base directory for the parse.
        var parsedDirectory = RegexHelpers.ParseDirectory(options?.ServiceBaseDir ?? new DirectoryInfo(context.GetServiceBaseDir().FullPath));
        (string componentName, _, string version, string configName, _, _) = parsedDirectory;

        var artifactName = RegexHelpers.GetName(parsedDirectory);

        context.Verbose("looking for service '{0}' ({1}).", componentName, version);

        // Artefact names compare case-insensitively. OrderBy is stable, so with several matches
        // the first running one wins, and otherwise the first in list order.
        var matchingService = (await context.GetAllServicesCached(configName))
            .Where(x => artifactName.Equals(x.artefact, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.state == ServiceState.Running ? 0 : 1)
            .FirstOrDefault();

        // FirstOrDefault on a tuple yields the default tuple when nothing matched: name is null
        // and state is the enum's default value.
        string serviceName = matchingService.name;
        var state = matchingService.state;

        string[] ports = [];
        string processName = string.Empty;
        var cpu = 0d;
        var mem = 0d;

        bool collectCpu = options?.WithCpu ?? false;
        // PerformanceCounter works only on Windows, so on other platforms both CPU and memory
        // sampling are switched off.
        collectCpu &= System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

        PerformanceCounter cpuCounter = default;
        if (!string.IsNullOrEmpty(serviceName))
        {
            if (collectCpu)
            {
                context.Debug("With PerformanceCounter");
                var systemServiceAbstraction = context.GetServiceAbstraction();

                using var serviceProcess = Process.GetProcessById(await systemServiceAbstraction.GetProcessId(serviceName));
                processName = serviceProcess.ProcessName;

                cpuCounter = new PerformanceCounter("Process", "% Processor Time", processName);
                // A rate counter returns 0 on its first NextValue, so this call only primes it.
                // The real sample is taken after the port lookup, which sets the measuring
                // interval.
                cpuCounter.NextValue();
            }

            if (state == ServiceState.Running)
            {
                ports = await context.GetServicePortsCached(serviceName);
            }

            if (cpuCounter != default)
            {
                // Per-process processor time adds up across all cores and can exceed 100. Example:
                // 150 on 4 cores gives 37.5.
                cpu = Math.Round(cpuCounter.NextValue() / Environment.ProcessorCount, digits: 2);
                if (cpu != 0)
                {
                    context.Debug("With PerformanceCounter {0}", cpu);
                }

                // The counter is disposed by hand because it is created inside a branch and read
                // outside it.
                cpuCounter.Dispose();
            }

            if (collectCpu)
            {
                if (options?.WithCpu ?? false)
                {
                    using var counter = new PerformanceCounter("Process", "Working Set - Private", processName);
                    mem = counter.NextValue();                                             // first sample is invalid for this counter type, but we discard it
                    // Converts bytes to megabytes, for example 52428800 / 1048576 = 50.
                    mem = Math.Round(counter.NextValue() / (1024f * 1024f), digits: 2);
                }
            }
        }

        return (serviceName, state, ports, cpu, mem);
    }

    public class StatusOptions
    {
        public bool WithCpu { get; set; } = false;

        public DirectoryInfo ServiceBaseDir { get; set; }
    }
}

[TaskName("StopOther")]
public class StopOtherTask : AsyncFrostingTask<DeployContext>
{
    /// <summary>
    /// Stops running services of the same config, component and canary level whose version differs
    /// from the one in this directory, leaving the current version running.
    /// </summary>
    public override async Task RunAsync(DeployContext context)
    {
        var dirInfo = new DirectoryInfo(Path.Combine(context.GetServiceBaseDir().FullPath, context.GetServiceExecutable()));

        (string componentName, _, var version, string configName, _, string canaryLevel) = RegexHelpers.ParseDirectory(dirInfo);

        if (string.IsNullOrEmpty(componentName) || string.IsNullOrEmpty(configName))
        {
            context.Error("Verzeichnis ist ungültig: {0}", dirInfo);
            return;
        }

        // Only running services are collected, so stopped older versions are left untouched.
        var serviceNames = (await context.GetTdServices(configName, componentName, "*", canaryLevel))
            .Where(x => x.state == ServiceState.Running)
            .Select(x => x.name)
            .ToList();

        foreach (string serviceName in serviceNames)
        {
            (_, _, var currentVersion, _, _, string currentCanary, _) = RegexHelpers.ParseArtifactName(serviceName);

            // Each name is parsed again and checked against the canary level, so a service on
            // another canary level is never stopped.
            if (currentCanary != canaryLevel)
                continue;

            if (currentVersion == version)
            {
                continue;
            }

            var serviceAbstraction = context.GetServiceAbstraction();
            await serviceAbstraction.StopService(serviceName);
        }

        // Service states changed, so cached service lists are cleared for any later task in the
        // same run.
        context.ClearServicesCache();
    }
}

[TaskName("Deploy")]
public class DeployTask : AsyncFrostingTask<DeployContext>
{
    public override async Task RunAsync(DeployContext context)
    {
        // Logs the version of the assembly holding these tasks, not the version of the deployed
        // service.
        context.Information("Version {0}", GetType().Assembly.GetName().Version?.ToString());
        var serviceName = StatusTask.GetServiceName(context);
        if (string.IsNullOrEmpty(serviceName))
        {
            context.Error("Could not determine the name of the service!");
            return;
        }

        context.Debug("using Servicename '{0}'", serviceName);

        (string username, string password) = context.GetUsernameAndPassword();
        if (!string.IsNullOrEmpty(username))
            context.Verbose("using user '{0}'", string.IsNullOrEmpty(username) ? "default" : username);

        // Both "stopOther" and "skipStart" are flags: only their presence counts, not their value.
        bool stopOtherServices = context.Arguments.HasArgument("stopOther");
        if (stopOtherServices && serviceName.Contains("Telbezo.Deploy.Worker")) // ensure at least one listener is present.
        {
            context.Warning("Telbezo.Deploy.Worker should not contain stopOther!");
            stopOtherServices = false;
        }

        bool skipStartService = context.Arguments.HasArgument("skipStart");
        // With "skipStart" the service is installed but not started.
        await context.InstallTdService(context.GetServiceExecutable(), serviceName, stopOtherServices, username, password, startService: !skipStartService);

        context.ClearServicesCache();
    }
}

[TaskName("Start")]
public class StartTask : AsyncFrostingTask<DeployContext>
{
    public override async Task RunAsync(DeployContext context)
    {
        bool stopOtherServices = context.Arguments.HasArgument("stopOther");
        var serviceName = StatusTask.GetServiceName(context);
        // Unlike Deploy, a Worker service silently skips stopping the others here, without a
        // warning.
        if (stopOtherServices && !serviceName.Contains("Telbezo.Deploy.Worker"))
        {
            await new StopOtherTask().RunAsync(context);
        }

        (_, ServiceState state, _, _, _) = await StatusTask.GetStatusInfo(context);

        // ensure
        if (state == ServiceState.Stopped)
        {
            // The service is started only when it is reported exactly Stopped. A running service
            // or any other state is left as it is.
            var serviceAbstraction = context.GetServiceAbstraction();
            // Starts the name from GetServiceName, which a "serviceName" argument can override,
            // while the state came from the directory-based lookup.
            await serviceAbstraction.StartService(serviceName);
        }

        context.ClearServicesCache();
    }
}

[TaskName("Restart")]
public class RestartTask : AsyncFrostingTask<DeployContext>
{
    public override async Task RunAsync(DeployContext context)
    {
        // The name comes from the directory lookup, not from a "serviceName" argument.
        var (serviceName, state, _, _, _) = await StatusTask.GetStatusInfo(context);

        int i = 0;
        // At most 10 polls. StopService is sent only while the state reads Running, and other
        // non-stopped states are just waited out. After the loop the service is started even if it
        // never reached Stopped.
        while (state != ServiceState.Stopped && i < 10)
        {
            i++;
            if (state == ServiceState.Running)
            {
                var serviceAbstraction = context.GetServiceAbstraction();
                await serviceAbstraction.StopService(serviceName);
            }

            // Waits 500 ms times the attempt number: 500, 1000 and so on up to 5000 ms, about 27.5
            // s in total over 10 attempts. Thread.Sleep blocks the thread during the wait.
            System.Threading.Thread.Sleep(sleepTime(i));

            // Without clearing the cache, the next status query could return the state from before
            // the stop.
            context.ClearServicesCache();

            state = (await StatusTask.GetStatusInfo(context)).state;
        }

        int sleepTime(int i) => 500 * i;

        var serviceAbstraction2 = context.GetServiceAbstraction();
        await serviceAbstraction2.StartService(serviceName);

        context.ClearServicesCache();
    }
}

[TaskName("Restart2")]
public class Restart2Task : AsyncFrostingTask<DeployContext>
{
    public override async Task RunAsync(DeployContext context)
    {
        // On Windows the stop, poll and start sequence of RestartTask is always used.
        if (context.IsRunningOnWindows())
        {
            context.Information("running on windows, calling RestartTask");
            await new RestartTask().RunAsync(context);
            return;
        }

        var (trueServiceName, state, _, _, _) = await StatusTask.GetStatusInfo(context);

        if (state == ServiceState.Running)
        {
            context.Information("Service is running, invoke restart");
            var serviceAbstraction = context.GetServiceAbstraction();

            // A running service is restarted with one call to the service abstraction. Any other
            // state falls back to the polling restart below.
            await serviceAbstraction.RestartService(trueServiceName);
        }
        else
        {
            context.Information("Service is not running, invoke full restart");
            await new RestartTask().RunAsync(context);
        }
    }
}

[TaskName("Stop")]
public class StopTask : AsyncFrostingTask<DeployContext>
{
    public override async Task RunAsync(DeployContext context)
    {
        var (serviceName, state, _, _, _) = await StatusTask.GetStatusInfo(context);

        // Any state other than Stopped leads to a stop request.
        if (state != ServiceState.Stopped)
        {
            var serviceAbstraction = context.GetServiceAbstraction();
            await serviceAbstraction.StopService(serviceName);
        }

        context.ClearServicesCache();
    }
}

[TaskName("InitCerts")]
public class InitCertsTask : AsyncFrostingTask<DeployContext>
{
    public override async Task RunAsync(DeployContext context)
    {
        // The "server" argument must be an absolute URI, because it is the base for the relative
        // certificate paths.
        var server = context.Arguments.GetArgument("server");
        if (string.IsNullOrEmpty(server))
        {
            context.Error("no server-address provided!");
            return;
        }

        using var handler = new HttpClientHandler();
        handler.ClientCertificateOptions = ClientCertificateOption.Manual;
        // Accepts the server certificate only when it validates with no policy errors.
        handler.ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
        {
            return policyErrors == SslPolicyErrors.None;
        };
        using var httpClient = new HttpClient(handler);

        var root = await GetCertificateFrom(new Uri( new Uri(server), "certs/root")); // no keyAlgo, we only handle the public part.
        // The root is null when fetching or parsing failed. That step is then skipped, but the CA
        // step still runs.
        if (root != null)
        {
            if (context.IsRunningOnWindows())
            {
                // On Windows the root goes into the LocalMachine Root store. Elsewhere it goes
                // into the system CA directory.
                EnsureCertIsInStore(context, root, StoreName.Root, StoreLocation.LocalMachine);
            }
            else
            {
                await EnsureTrust(context, root);
            }
        }

        var vault = context.Arguments.GetArgument("vault");
        // When a "vault" argument is given, the intermediate CA is taken from the vault's PKI PEM
        // endpoint instead of the server.
        var serverUri = string.IsNullOrEmpty(vault) ? new Uri(new Uri(server), "certs/ca") : new Uri(new Uri(vault), "v1/pki/ca/pem");
        var ca = await GetCertificateFrom(serverUri);
        if (ca != null)
        {
            if (context.IsRunningOnWindows())
            {
                EnsureCertIsInStore(context, ca, StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            }
            else
            {
                await EnsureTrust(context, ca);
            }
        }

        // Logs every failure, whether an HTTP error status or an exception, and returns null
        // instead of throwing, so one missing certificate does not abort the task.
        async Task<X509Certificate2> GetCertificateFrom(Uri url)
        {
            try
            {
                context.Verbose("get cert from {0}", url);
                using HttpResponseMessage response = await httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    context.Error("failed to get certificate: {0}", response.ReasonPhrase);
                    return null;
                }
                // CreateFromPem reads only the certificate part of the PEM text, so the result
                // carries no private key.
                return X509Certificate2.CreateFromPem(await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                context.Error(ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Writes the certificate as PEM into a fixed local CA directory and rebuilds the system trust
    /// bundle with sudo. Both steps are skipped when the file already exists.
    /// </summary>
    private static async Task EnsureTrust(ICakeContext context, X509Certificate2 cert)
    {
        var basePath = "/usr/local/share/ca-certificates/motile/";

        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }

        var nameInfo = cert.GetNameInfo(X509NameType.SimpleName, false);
        // The file name comes from the subject's simple name: "My Root CA" becomes
        // "My_Root_CA.crt". A different certificate with the same name is therefore not written
        // again.
        nameInfo = nameInfo.Replace(" ", "_");

        string filepath = Path.Combine(basePath, nameInfo + ".crt");
        if (!File.Exists(filepath))
        {
            context.Verbose("save {0}", filepath);
            File.WriteAllText(filepath, new string(PemEncoding.Write("CERTIFICATE", cert.RawData)));
            // Runs "update-ca-certificates -f" through sudo, which fully rebuilds the system trust
            // bundle so the new file is picked up.
            await context.RunProcess(new RunProcessConfig("update-ca-certificates", ["-f"]).WithSudo());
        }
    }

    /// <summary>
    /// Adds the certificate to the given store when no certificate there has the same thumbprint.
    /// Errors such as missing write rights are logged rather than thrown.
    /// </summary>
    static void EnsureCertIsInStore(ICakeContext context, X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
    {
        if (cert is null)
        {
            return;
        }

        try
        {
            using var localMachineStore = new X509Store(storeName, storeLocation);
            localMachineStore.Open(OpenFlags.ReadWrite);
            // Matching is by thumbprint only, so a certificate with the same subject but different
            // contents is still added.
            if (!localMachineStore.Certificates.Where(x => x.Thumbprint == cert.Thumbprint).Any())
            {
                context.Information("Certificate {0}, is added to {1}, of {2}", cert.Subject, storeName, storeLocation);
                localMachineStore.Add(cert);
            }
            else
            {
                context.Debug("Certificate {0}, already is in {1}, of {2}", cert.Subject, storeName, storeLocation);
            }
        }
        catch (System.Exception ex)
        {
            context.Error(ex);
        }
    }
}

[TaskName("RevokePrivateKeyAccessForService")]
public class RevokePrivateKeyAccessForService : FrostingTask<DeployContext>
{
    public override void Run(DeployContext context)
    {
        // Only Windows is handled. Other platforms just log a warning and return.
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            context.Warning("Not implemented: SetPrivateKeyAccess");
            return;
        }

        var keyHandling = new PrivateKeyPermissionStrategy(new CakeLoggerWrapper(context));

        // The certificate is chosen only by the "--thumb" argument. Without it the task stops with
        // an error.
        var thumbprint = context.Arguments.GetArgument("thumb");
        if (string.IsNullOrEmpty(thumbprint))
        {
            context.Error("Thumbprint of certificate has to be provided as '--thumb'");
            return;
        }

        (string componentName, var branch, var version, string configName, var localCommit, string canaryLevel) = RegexHelpers.ParseDirectory(new DirectoryInfo(context.GetServiceBaseDir().FullPath));
        // Unlike GetServiceName, this parses the bare base directory and ignores any "serviceName"
        // argument.
        string serviceName = RegexHelpers.GetName(componentName, branch, version, configName, localCommit, canaryLevel, "");

        // "NT SERVICE\<name>" is the Windows virtual account that a service runs under, so the key
        // permission is tied to that service.
        string identityName = @$"NT SERVICE\{serviceName}";

        keyHandling.Revoke(thumbprint, identityName);
    }
}

[TaskName("GrantPrivateKeyAccessForService")]
public class GrantPrivateKeyAccessForService : FrostingTask<DeployContext>
{
    public override void Run(DeployContext context)
    {
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            context.Warning("Not implemented: SetPrivateKeyAccess");
            return;
        }

        var keyHandling = new PrivateKeyPermissionStrategy(new CakeLoggerWrapper(context));

        var thumbprint = context.Arguments.GetArgument("thumb");
        if (string.IsNullOrEmpty(thumbprint))
        {
            context.Error("Thumbprint of certificate has to be provided as '--thumb'");
            return;
        }

        // The identity is chosen in this order: the "identityName" argument, then "NT SERVICE\"
        // plus the "serviceName" argument, then "NT SERVICE\" plus the name derived from the base
        // directory.
        string identityName = context.Arguments.GetArgument("identityName") ?? "";
        if (string.IsNullOrEmpty(identityName))
        {
            string serviceName = context.Arguments.GetArgument("serviceName");
            if (string.IsNullOrEmpty(serviceName))
            {
                (string componentName, var branch, var version, string configName, var localCommit, string canaryLevel) = RegexHelpers.ParseDirectory(new DirectoryInfo(context.GetServiceBaseDir().FullPath));
                serviceName = RegexHelpers.GetName(componentName, branch, version, configName, localCommit, canaryLevel, "");
            }
            identityName = @$"NT SERVICE\{serviceName}";
        }

        keyHandling.Grant(thumbprint, identityName);
    }
}
