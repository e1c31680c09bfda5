/*
 * Runs "lodctr /r" with sudo through the context's RunProcess helper and awaits the call.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using Telbezo.Deploy;

namespace Deploy;

[TaskName("Lodctr")]
public class LodctrTask : AsyncFrostingTask
{
    public override async Task RunAsync(ICakeContext context)
    {
        var config = new RunProcessConfig("lodctr ", ["/r"]).WithSudo();

        await context.RunProcess(config);
    }
}
