using Cake.Core.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Deploy;

public static class Program
{
    public static int Main(string[] args)
    {
        // Every message goes to Deploy.log beside the tool in full, and on to the console log,
        // which follows --verbosity.
        return new CakeHost()
            .ConfigureServices(services => services.AddSingleton<ICakeLog>(provider =>
                new FileLog(Path.Combine(AppContext.BaseDirectory, "Deploy.log"), Verbosity.Diagnostic, new CakeBuildLog(provider.GetRequiredService<IConsole>()))))
            .UseContext<DeployContext>()
            .Run(args);
    }
}
