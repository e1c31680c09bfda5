/*
 * Writes one message at each of five Cake log levels, from Debug to Error, so the effect of the
 * current verbosity can be seen.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;

namespace Deploy;

[TaskName("Logging")]
public class LoggingTask : FrostingTask
{
    public override void Run(ICakeContext context)
    {
        context.Debug("Debug");
        context.Verbose("Verbose");
        context.Information("Information");
        context.Warning("Warning");
        context.Error("Error");
    }
}
