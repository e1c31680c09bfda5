/*
 * Installs an ASP.NET Core runtime package on Linux through apt-get, first refreshing the package
 * lists and then installing. The requested version is cut down to its major number and mapped to a
 * package name. Both apt-get steps run with sudo through the same ExecuteStrategy, and a failed
 * step ends the task.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using System.Runtime.InteropServices;
using Telbezo.Deploy;

namespace Deploy;

[TaskName("DotnetInstall")]
public class DotnetInstallTask : AsyncFrostingTask
{
    public override async Task RunAsync(ICakeContext context)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            context.Error("only linux is supported");
            return;
        }

        string installVersion = context.Arguments.GetArgument("dotnetversion") ?? string.Empty;
        // Only the text before the first dot is kept, so "8.0.3" becomes "8". A leading dot (index
        // 0) or no dot leaves the string unchanged.
        int dotIndex = installVersion.IndexOf('.');
        if (dotIndex > 0)
        {
            installVersion = installVersion.Substring(0, dotIndex);
        }

        // A missing argument selects the 10.0 runtime. Any major version not listed gives an empty
        // name, which is reported as invalid below.
        var packageName = installVersion switch
        {
            "6" => "aspnetcore-runtime-6.0",
            "7" => "aspnetcore-runtime-7.0",
            "8" => "aspnetcore-runtime-8.0",
            "9" => "aspnetcore-runtime-9.0",
            "10" => "aspnetcore-runtime-10.0",
            "" => "aspnetcore-runtime-10.0",
            _ => "",
        };
        if (string.IsNullOrEmpty(packageName))
        {
            context.Error("Invalid version: " + installVersion);
            return;
        }

        context.Information("installing " + packageName);
        CakeLoggerWrapper logger = new CakeLoggerWrapper(context);

        var processConfig = new RunProcessConfig("apt-get", ["update"])
        {
            ReturnMessages = true,
            SkipWaitForExit = true,
            AsSudo = true,
        };
        var executeStrategy = new ExecuteStrategy(logger);
        var updateResult = await executeStrategy.RunProcess(processConfig);

        // The step counts as failed when the process did not start, wrote anything to error, or
        // produced no output at all, so empty output also stops the task.
        if (updateResult.isStarted == false || string.IsNullOrEmpty(updateResult.error) == false || string.IsNullOrEmpty(updateResult.output))
        {
            context.Error("Fehler update: " + updateResult.error + updateResult.output);
            return;
        }

        // The install step runs only after the update step succeeded.
        processConfig = new RunProcessConfig("apt-get", ["install -y " + packageName])
        {
            ReturnMessages = true,
            SkipWaitForExit = true,
            AsSudo = true,
        };
        var result = await executeStrategy.RunProcess(processConfig);

        if (result.isStarted == false || string.IsNullOrEmpty(result.error) == false || string.IsNullOrEmpty(result.output))
        {
            context.Error("Fehler install: " + result.error + result.output);
            return;
        }

        context.Information("done");
    }
}
