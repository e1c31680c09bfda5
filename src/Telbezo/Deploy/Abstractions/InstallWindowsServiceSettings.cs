/*
 * Settings for installing a Windows service, adding account credentials and choices between NSSM
 * and Topshelf.
 */
namespace Telbezo.Deploy.Abstractions;

public record InstallWindowsServiceSettings(string ServiceName, string Executable, string Username, string Password, bool UseNssm, bool UseTopshelf) : InstallServiceSettings(ServiceName, Executable);
