namespace Telbezo.Deploy;

public static class DeployConstants
{
    public const string PathOfProducts = "products";
    public const string PathOfCerts = "certs";
    public const string PathOfKeys = "keys";
    public const string PathOfLogs = "logs";
    public const string PathOfPackages = "packages";
    public const string PathOfTraefikConfig = "traefik";

    /// <summary>
    /// Marker lines around List's output, for other tools to parse.
    /// </summary>
    public const string ListResultStart = "--- List result start ---";
    public const string ListResultEnd = "--- List result end ---";

    public const string WorkerName = "Telbezo.Deploy.Worker";

    /// <summary>
    /// Case-insensitive, so "telbezo.deploy.worker" also counts as the worker.
    /// </summary>
    public static bool IsWorker(string name) => WorkerName.Equals(name, StringComparison.OrdinalIgnoreCase);
}
