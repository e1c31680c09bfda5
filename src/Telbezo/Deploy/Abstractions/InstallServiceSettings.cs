/*
 * Holds the service name and executable path passed to a platform abstraction's InstallService
 * call.
 */
namespace Telbezo.Deploy.Abstractions
{
    public record InstallServiceSettings(string ServiceName, string Executable)
    {
        public string ServiceName { get;  init; } = ServiceName;
        public string Executable { get;  init; } = Executable;
    }
}
