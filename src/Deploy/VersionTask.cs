/*
 * Logs the version of the assembly that contains this task.
 */
using System.Diagnostics.CodeAnalysis;

namespace Deploy;

[TaskName("Version")]
[SuppressMessage("Roslynator", "RCS1102:Make class static.", Justification = "Cake")]
[UsedImplicitly()]
public class VersionTask : FrostingTask
{
    public override void Run(ICakeContext context)
    {
        context.Information($"{GetType().Assembly.GetName().Version}");
    }
}
