/*
 * Reports whether the process runs with elevated rights, as determined by the service abstraction,
 * printing "IsElevated: true" or "IsElevated: false".
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using Telbezo.Deploy;

namespace Deploy;

[TaskName("IsElevated")]
public class IsElevatedTask : AsyncFrostingTask
{
    public override async Task RunAsync(ICakeContext context)
    {
        var service = context.GetServiceAbstraction();

        var elevated = await service.IsElevated();

        context.Information("IsElevated: " + (elevated ? "true" : "false"));
    }
}
