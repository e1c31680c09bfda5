using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Telbezo.Deploy;

public class ExecuteStrategy
{
    private readonly ILogger _logger;

    public ExecuteStrategy(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Runs the command, through /usr/bin/sudo when AsSudo; stderr and stdout come back as text
    /// when ReturnMessages. A command that can't be started gives isStarted false.
    /// </summary>
    public async Task<(bool isStarted, string error, string output)> RunProcess(RunProcessConfig config)
    {
        // Parameters are joined with single spaces and not quoted, so one that contains a space
        // must carry its own quotes.
        var arguments = string.Join(" ", config.Parameters);
        // With sudo, the program becomes sudo's first argument and the parameters follow it.
        var startInfo = new ProcessStartInfo(
            config.AsSudo ? "/usr/bin/sudo" : config.FileName,
            config.AsSudo ? config.FileName + " " + arguments : arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = config.WorkingDirectory,
        };
        _logger.LogDebug("ExecuteStrategy (sudo {0}): {1} {2}", config.AsSudo, config.FileName, arguments);

        // When CancelAfter elapses, the process tree is killed and the pending reads or wait
        // throw, which ends in the catch.
        using var cancellationTokenSource = new CancellationTokenSource(config.CancelAfter);
        try
        {
            using var process = Process.Start(startInfo)!;
            using var registration = cancellationTokenSource.Token.Register(() => process.Kill(true));
            // Both streams are read before waiting, so a full pipe cannot block the child.
            var output = process.StandardOutput.ReadToEndAsync(cancellationTokenSource.Token);
            var error = process.StandardError.ReadToEndAsync(cancellationTokenSource.Token);
            if (!config.SkipWaitForExit)
            {
                await process.WaitForExitAsync(cancellationTokenSource.Token);
            }

            var (outputText, errorText) = (await output, await error);
            _logger.LogDebug("ExecuteStrategy output: {0}", outputText);
            if (!string.IsNullOrEmpty(errorText))
            {
                _logger.LogDebug("ExecuteStrategy [ERR]: {0}", errorText);
            }

            // Stdout lines reach the handler before stderr lines; empty lines are dropped and a
            // trailing \r is trimmed.
            foreach (var line in (outputText + errorText).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                config.OutputHandler?.Invoke(line.TrimEnd('\r'));
            }

            return config.ReturnMessages ? (true, errorText, outputText) : (true, string.Empty, string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError("ExecuteStrategy {0}: {1}", config.FileName, ex.GetBaseException().Message);
            // A start failure or a timeout returns the base exception's message as the error.
            return (false, ex.GetBaseException().Message, string.Empty);
        }
    }
}
