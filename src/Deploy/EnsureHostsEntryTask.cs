/*
 * Makes sure the hosts file maps the given ip to the given hostname. The service abstraction
 * supplies the hosts file path, and HostsBuilder parses the text, adds the pair and rebuilds the
 * content. The file is rewritten only when the rebuilt text differs from what was read.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using System.Runtime.Versioning;
using Telbezo.Deploy;

namespace Deploy;

[TaskName("EnsureHostsEntry")]
public class EnsureHostsEntryTask : AsyncFrostingTask
{
    public override async Task RunAsync(ICakeContext context)
    {
        string ip = context.Arguments.GetArgument("ip") ?? string.Empty;
        string hostname = context.Arguments.GetArgument("hostname") ?? string.Empty;

        if (string.IsNullOrEmpty(ip))
        {
            context.Error("Ip must be provided as argument");
            return;
        }
        if (string.IsNullOrEmpty(hostname))
        {
            context.Error("Hostname must be provided as argument");
            return;
        }

        context.Verbose($"Ensure that Hosts Entry with IP:{ip} and hostname: {hostname} does exist");
        
        var service = context.GetServiceAbstraction();
        var hostsFilename = await service.GetHostsFilename();

        // An empty path stops the task before any file is read or written.
        if (string.IsNullOrEmpty(hostsFilename))
        {
            context.Error("Failed to read hosts!");
            return;
        }
        
        var hostsContent = File.ReadAllText(hostsFilename);
        var builder = new HostsBuilder(hostsContent);
        builder.Add(ip, hostname);
        var newHostsContent = builder.Build();

        // Ordinal comparison of the old and new text decides whether to write. Equal text is
        // reported as an entry that already exists and leaves the file untouched.
        if (!string.Equals(hostsContent, newHostsContent))
        {
            File.WriteAllText(hostsFilename, newHostsContent);
            context.Information($"Hosts entry with ip:{ip} and hostname: {hostname} was created.");
        }
        else
        {
            context.Information($"Hosts entry with ip:{ip} and hostname: {hostname} already exists.");
        }
    }
}
