/*
 * Lists the entries of the hosts file, whose path comes from the service abstraction. HostsBuilder
 * parses the text read through the Cake file helpers. Each entry is printed as one line, followed
 * by a separator line.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.FileHelpers;
using Cake.Frosting;
using Telbezo.Deploy;

namespace Deploy;

[TaskName("ListHostsEntries")]
public class ListHostsEntriesTask : AsyncFrostingTask
{
    public override async Task RunAsync(ICakeContext context)
    {
        var service = context.GetServiceAbstraction();
        var hostsFilename = await service.GetHostsFilename();

        if (string.IsNullOrEmpty(hostsFilename))
        {
            context.Error("Failed to read hosts!");
            return;
        }

        var hostsContent = context.FileReadText(hostsFilename);

        var builder = new HostsBuilder(hostsContent);

        var list = builder.GetEntries(true);

        // An empty list is reported and the separator line is skipped.
        if (list.Count == 0)
        {
            context.Information("No entries found!");
            return;
        }

        foreach (var entry in list)
        {
            // The entry's Value is printed before its Key.
            context.Information($"{entry.Value} {entry.Key}");
        }
        context.Information($"==========================================");
    }
}
