/*
 * Opens TCP ports under a named firewall rule. Ports come from "ports", or from "port" when
 * "ports" is empty. The list is cleaned to positive integers in ascending order before it is
 * passed to the service abstraction.
 */
using System.Diagnostics.CodeAnalysis;
using Telbezo.Deploy;

namespace Deploy;

[TaskName("OpenTcpPort")]
[SuppressMessage("Roslynator", "RCS1102:Make class static.", Justification = "Cake")]
[UsedImplicitly()]
public class OpenTcpPortTask : FrostingTask
{
    public override void Run(ICakeContext context)
    {
        var ruleName = context.Arguments.GetArgument("rulename");
        if (string.IsNullOrEmpty(ruleName))
        {
            context.Error("argument 'rulename' must be provided");
            return;
        }

        var tcpPorts = context.Arguments.GetArgument("ports");
        if (string.IsNullOrEmpty(tcpPorts))
        {
            tcpPorts = context.Arguments.GetArgument("port");
        }

        if (!string.IsNullOrEmpty(tcpPorts))
        {
            // Example: " 443,80,x,0" parses to 443, 80, 0, 0. Filtering leaves 443 and 80, and
            // sorting gives "80,443". Duplicates are kept, and if every entry is invalid the
            // result is empty.
            tcpPorts = string.Join(',', tcpPorts.Split(",").Select(x => int.TryParse(x, out int port) ? port : 0).Where(x => x > 0).OrderBy(x => x).Select(x => $"{x}"));
        }

        context.Information("SetFirewall {0}:{1}", ruleName, tcpPorts);
        context.GetServiceAbstraction().SetFirewall(ruleName, tcpPorts).GetAwaiter().GetResult();
    }
}
