/*
 * Prints the installed .NET runtimes, one heading line per runtime followed by an indented line
 * for each version. Nothing is printed unless the response holds its first union case.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using Semver;
using Telbezo.Deploy;

namespace Deploy;

[TaskName("DotnetInfo")]
public class DotnetInfoTask : AsyncFrostingTask
{
    public override async Task RunAsync(ICakeContext context)
    {
        var result = await DotnetInfo.GetDotnetInfoResponse(new CakeLoggerWrapper(context));

        if (result.IsT0)
        {
            foreach (var runtime in result.AsT0.Runtimes)
            {
                // Underscores in the key's text become dots, so "A_B" prints as "A.B".
                context.Information(runtime.Key.ToString().Replace("_", "."));
                
                foreach (SemVersion item in runtime.Value)
                {
                    context.Information($" - {item}");
                }
            }
        }
    }
}
