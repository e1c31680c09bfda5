/*
 * Stops the service if it is running, polls until it reports Stopped, then uninstalls it. The
 * services cache is cleared before each status read so that stale state is not used.
 */
using System.Diagnostics.CodeAnalysis;
using Telbezo.Deploy;
using Telbezo.Deploy.Helper;

namespace Deploy;

[TaskName("UnDeploy")]
[SuppressMessage("Roslynator", "RCS1102:Make class static.", Justification = "Cake")]
[UsedImplicitly()]
public class UnDeployTask : AsyncFrostingTask<DeployContext>
{

    public override async Task RunAsync(DeployContext context)
    {
        context.Verbose("Retrieving list of services...");

        var (serviceName, serviceState, _, _, _) = await StatusTask.GetStatusInfo(context);

        context.Verbose($"got {serviceName}: {serviceState}");

        if (serviceState == ServiceState.Running)
        {
            context.Verbose("Stopping {0} ({1})", serviceName, serviceState);
            if (!await context.GetServiceAbstraction().StopService(serviceName))
            {
                context.Error("failed to stop {0}", serviceName);
            }

            await Task.Delay(100);
            context.ClearServicesCache();
            (serviceName, serviceState, _, _, _) = await StatusTask.GetStatusInfo(context);
            var wait = 0;
            // The polls wait 500 ms times the attempt number, so ten attempts add up to 27.5 s
            // after the first 100 ms delay.
            while (serviceState != ServiceState.Stopped && wait < 10)
            {
                wait++;
                await Task.Delay(500 * wait);
                context.ClearServicesCache();
                (serviceName, serviceState, _, _, _) = await StatusTask.GetStatusInfo(context);
            }
        }

        // A service that is still running is not uninstalled. A service with an empty name is
        // skipped as well.
        if (serviceState != ServiceState.Running && !string.IsNullOrEmpty(serviceName))
        {
            context.Verbose("Uninstalling {0}", serviceName);
            if (!await context.GetServiceAbstraction().UninstallService(serviceName))
            {
                context.Error("failed to UninstallService {0}", serviceName);
            }

            context.ClearServicesCache();
        }
    }
}
