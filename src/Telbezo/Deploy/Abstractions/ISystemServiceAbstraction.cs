/*
 * Platform-neutral operations that deploy code uses on system services: listing a client's
 * services with their state, finding process ids and listening ports, installing, starting,
 * stopping and uninstalling, plus firewall, elevation and hosts-file lookups.
 */
using Deploy;


namespace Telbezo.Deploy.Abstractions;

public interface ISystemServiceAbstraction
{
    Task<(string ServiceName, string Artefact, ServiceState ServiceState)[]> GetAllServices(string client);
    Task<int> GetProcessId(string servicename);
    Task<string[]> GetPorts(int processId);
    Task<bool> InstallService(InstallServiceSettings settings);
    Task<bool> StartService(string serviceName);
    Task<bool> UninstallService(string serviceName);
    Task<bool> StopService(string serviceName);
    Task<bool> RestartService(string serviceName);
    Task<bool> SetFirewall(string name, string tcpPorts);
    Task<bool> IsElevated();
    Task<string> GetHostsFilename();
}
