namespace Telbezo.Deploy;

public class RunProcessConfig
{
    public RunProcessConfig(string fileName, params string[] parameters)
    {
        FileName = fileName;
        Parameters = parameters;
    }

    public string FileName { get; }

    /// <summary>
    /// Joined with spaces, unquoted, into the command line.
    /// </summary>
    public string[] Parameters { get; }

    public string WorkingDirectory { get; set; } = string.Empty;

    public bool AsSudo { get; set; }

    /// <summary>
    /// Receives each line of stdout and stderr once the process has ended.
    /// </summary>
    public Action<string> OutputHandler { get; set; }

    /// <summary>
    /// Long enough for apt-get and for a service start.
    /// </summary>
    public TimeSpan CancelAfter { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// ExecuteStrategy hands back stderr and stdout as text.
    /// </summary>
    public bool ReturnMessages { get; set; }

    /// <summary>
    /// ExecuteStrategy returns once the output is read, without waiting on the exit itself.
    /// </summary>
    public bool SkipWaitForExit { get; set; }

    public RunProcessConfig WithSudo()
    {
        AsSudo = true;
        return this;
    }
}
