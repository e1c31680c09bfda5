using Deploy;

namespace Telbezo.Deploy;

public static class ServiceStateParser
{
    /// <summary>
    /// Reads systemd's SUB column (running, exited, dead, failed, ...) and the Windows service
    /// State (Running, Stopped, ...); anything in between, such as a pending start, is Unspecified.
    /// </summary>
    public static ServiceState Parse(string state) => state?.Trim().ToLowerInvariant() switch
    {
        "running" => ServiceState.Running,
        "stopped" or "dead" or "exited" or "inactive" => ServiceState.Stopped,
        "failed" => ServiceState.Failed,
        _ => ServiceState.Unspecified,
    };
}
