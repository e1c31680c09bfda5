/*
 * Finds a process's direct children by querying the Windows WMI class Win32_Process for matching
 * ParentProcessID, then loads each one with Process.GetProcessById.
 */
using System.Diagnostics;
using System.Management;

namespace Telbezo.Deploy.Abstractions;

public static class ProcessExtensions
{
    public static IList<Process> GetChildProcesses(this Process process)
    {
        using var searcher = new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={process.Id}");
        using var children = searcher.Get();
        return children
            .Cast<ManagementObject>()
            .Select(mo =>
                Process.GetProcessById(Convert.ToInt32(mo["ProcessID"])))
            .ToList();
    }
}
