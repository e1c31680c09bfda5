using System.Diagnostics;
using System.Management;

namespace Telbezo.Deploy.Abstractions;

public static class ProcessExtensions
{
    /// <summary>
    /// Uses WMI Win32_Process, so this only works on Windows; only direct children are returned,
    /// not grandchildren.
    /// </summary>
    public static IList<Process> GetChildProcesses(this Process process)
    {
        return new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={process.Id}")
            .Get()
            .Cast<ManagementObject>()
            .Select(mo =>
                Process.GetProcessById(Convert.ToInt32(mo["ProcessID"])))
            .ToList();
    }
}
