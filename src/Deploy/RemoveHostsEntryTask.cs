/*
 * Removes the hosts file entries for a hostname. The path comes from the service abstraction, and
 * HostsBuilder parses the text, removes the name and rebuilds the content. The file is rewritten
 * only when the rebuilt text differs, which is also how the task tells whether anything was
 * removed.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using Telbezo.Deploy;

namespace Deploy;

[TaskName("RemoveHostsEntry")]
public class RemoveHostsEntryTask : AsyncFrostingTask
{
    public override async Task RunAsync(ICakeContext context)
    {
        string hostname = context.Arguments.GetArgument("hostname") ?? string.Empty;

        if (string.IsNullOrEmpty(hostname))
        {
            context.Error("Hostname must be provided as argument");
            return;
        }

        context.Verbose("Remove Hosts Entries with hostname: " + hostname);

        var service = context.GetServiceAbstraction();
        var hostsFilename = await service.GetHostsFilename();

        if (string.IsNullOrEmpty(hostsFilename))
        {
            context.Error("Failed to read hosts!");
            return;
        }

        var hostsContent = File.ReadAllText(hostsFilename);

        var builder = new HostsBuilder(hostsContent);
        // Removal is keyed by hostname alone, so the ip does not matter.
        builder.Remove(hostname);
        
        var newHostsContent = builder.Build();

        // Unchanged text is reported as no matching entry and leaves the file untouched.
        if (!string.Equals(hostsContent, newHostsContent))
        {
            File.WriteAllText(hostsFilename, newHostsContent);
            context.Information("Hosts entry '" + hostname + "' was removed.");
        }
        else
        {
            context.Information("No entry for '" + hostname + "' found.");

        }
    }
}
