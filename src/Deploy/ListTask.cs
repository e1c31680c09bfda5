/*
 * Lists deployed products between the ListResultStart and ListResultEnd markers. Candidate folders
 * are the direct subfolders of the client base dir, minus the certs, keys, logs, packages and
 * Traefik folders. A folder holding a Deploy executable gets a live status query. A folder holding
 * an "ok" file is reported as stopped. RunAsync must set _productsPath before
 * CollectProductInfoEntries runs.
 */
using System.Diagnostics.CodeAnalysis;
using Telbezo.Deploy;
using Telbezo.Deploy.Helper;

namespace Deploy;

[TaskName("List")]
[SuppressMessage("Roslynator", "RCS1102:Make class static.", Justification = "Cake")]
[UsedImplicitly()]
public class ListTask : AsyncFrostingTask<DeployContext>
{
    /// <summary>
    /// Stays empty if CollectProductInfoEntries is called without RunAsync, and then both Fill
    /// methods find nothing.
    /// </summary>
    private string _productsPath = string.Empty;

    public override async Task RunAsync(DeployContext context)
    {
        _productsPath = context.GetClientBaseDir()?.FullPath ?? string.Empty;
        var productResults = await CollectProductInfoEntries(context);

        context.Information("========================================");
        context.Information(DeployConstants.ListResultStart);
        // Newest folders come first. A null creation time compares lowest, so undated entries come
        // last, and ties are sorted by name.
        foreach (var item in productResults.OrderByDescending(x => x.PathCreated).ThenBy(x => x.Name))
        {
            // Endpoints are joined with commas inside the semicolon-separated line, so a reader
            // must split on semicolons first.
            context.Information("Service: {0};{1};{2};{3};{4};{5};{6}", item.Name, item.Version, item.State, item.Path, string.Join(",", item.Endpoints), item.Cpu, item.Memory);
        }
        context.Information(DeployConstants.ListResultEnd);
    }

    public record ProductInfo(string Name, string Version, ServiceState State, string Path, DateTime? PathCreated, string[] Endpoints, double Cpu, double Memory)
    {
        public string GetServiceName()
        {
            // The full name is rebuilt from this record's folder, including the version, unlike
            // the Name field.
            var (name, branch, version, client, detail, canary) = new DirectoryInfo(Path).ParseDirectory();
            return RegexHelpers.GetName(name, branch, version, client, detail, canary, "");
        }
    }

    public async Task<ProductInfo[]> CollectProductInfoEntries(DeployContext context)
    {
        var result = new List<ProductInfo>();
        // Deploy entries are added before ok entries. The output order is decided only by
        // RunAsync's sort.
        await FillDeploy(context, result);
        FillOk(context, result);

        return [.. result];
    }

    private IEnumerable<string> GetPossibleProductDirectories()
    {
        // Folder names are matched case-insensitively against this list.
        var skipDirs = new string[] {
            DeployConstants.PathOfCerts,
            DeployConstants.PathOfKeys,
            DeployConstants.PathOfLogs,
            DeployConstants.PathOfPackages,
            DeployConstants.PathOfTraefikConfig};

        // Throws when the base dir is empty or missing; FillDeploy reports this, FillOk skips.
        return Directory.GetDirectories(_productsPath)
            .Where(x => !skipDirs.Contains(new DirectoryInfo(x).Name, StringComparer.OrdinalIgnoreCase));
    }

    private async Task FillDeploy(DeployContext context, List<ProductInfo> result)
    {
        var deployName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Deploy.exe" : "Deploy";

        string[] deployFiles = [];
        try
        {
            // Only the "Deploy" subfolder of each product folder is searched, and only its top
            // level, for the platform's executable name.
            deployFiles = GetPossibleProductDirectories()
            .Select(x => Path.Combine(x, "Deploy"))
            .Where(x => Directory.Exists(x))
            .SelectMany(x => Directory.GetFiles(x, deployName))
            .Where(x => !string.IsNullOrEmpty(x))
            .ToArray();
        }
        catch (Exception ex)
        {
            context.Error(ex);
            return;
        }

        foreach (var deployFile in deployFiles)
        {
            if (Path.Exists(deployFile))
            {
                // The parent of the Deploy subfolder is the product folder itself, and its name is
                // parsed into the product parts.
                var releaseDir = new FileInfo(deployFile).Directory.Parent;
                var (name, branch, version, _, _, canary) = releaseDir.ParseDirectory();

                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(version))
                {
                    if (!Path.Exists(deployFile))
                    {
                        context.Information("Skipping DeployFile, because it doesn't exists anymore: {0}", deployFile);
                    }
                    else
                    {
                        context.Debug("found product {0} in {1}", name, deployFile);
                        // CPU figures are requested. Endpoints are kept only for a running
                        // service.
                        var (serviceName, state, endpoints, cpu, memory) = await StatusTask.GetStatusInfo(context, new() { ServiceBaseDir = releaseDir, WithCpu = true });
                        var path = new FileInfo(deployFile).Directory?.Parent?.FullName ?? string.Empty;

                        // The version is left out of Name and given as its own field.
                        result.Add(new(Name: RegexHelpers.GetName(name, branch, "", "", "", canary, ""), version, state, path, string.IsNullOrEmpty(path) ? null : new DirectoryInfo(path).CreationTime, state == ServiceState.Running ? endpoints : [], cpu, memory));
                    }
                }
            }
        }
    }

    private void FillOk(ICakeContext context, List<ProductInfo> result)
    {
        string[] okFiles = [];
        try
        {
            okFiles = GetPossibleProductDirectories()
            .SelectMany(x => Directory.GetFiles(x, "ok", SearchOption.TopDirectoryOnly))
            .Where(x => !string.IsNullOrEmpty(x))
            .ToArray();
        }
        catch (Exception)
        {
            // FillDeploy has already reported the error.
            return;
        }

        foreach (var okFile in okFiles)
        {
            // The folder holding the file is parsed, as FillDeploy parses the release folder.
            var (name, branch, version, _, _, canary) = new FileInfo(okFile).Directory.ParseDirectory();
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(version))
            {
                context.Debug("found product {0} in {1}", name, okFile);
                var path = new FileInfo(okFile).Directory?.FullName ?? string.Empty;
                // Products found by an ok file are not queried and get Stopped, no endpoints and
                // zero CPU and memory.
                result.Add(new(Name: RegexHelpers.GetName(name, branch, "", "", "", canary, ""), version, ServiceState.Stopped, path, string.IsNullOrEmpty(path) ? null : new DirectoryInfo(path).CreationTime, [], 0d, 0d));
            }
        }
    }
}
