/*
 * Adapts Microsoft.Extensions.Logging calls to Cake's log, so code that takes an ILogger writes
 * through the Cake context. Each message is formatted with the caller's formatter and routed by
 * its level to the matching Cake method. Scopes are accepted but have no effect.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Microsoft.Extensions.Logging;

namespace Deploy;

internal class CakeLoggerWrapper : Microsoft.Extensions.Logging.ILogger
{
    private readonly ICakeContext _context;

    public CakeLoggerWrapper(ICakeContext context)
    {
        _context = context;
    }

    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
    {
        // Alle Log-Level an Cake weitergeben
        return true;
    }

    public IDisposable? BeginScope<TState>(TState state)
    {
        // Scoping wird ignoriert
        return new DisposableScope();
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The formatter combines state and exception into the final text. The exception is not
        // logged separately, so only what the formatter puts into the string appears.
        var message = formatter(state, exception);

        // Error and Critical both map to Cake's Error, and Trace maps to Verbose. None, and any
        // value outside the listed levels, writes nothing.
        switch (logLevel)
        {
            case Microsoft.Extensions.Logging.LogLevel.Error:
            case Microsoft.Extensions.Logging.LogLevel.Critical:
                _context.Error(message);
                break;

            case Microsoft.Extensions.Logging.LogLevel.Trace:
                _context.Verbose(message);
                break;

            case Microsoft.Extensions.Logging.LogLevel.Debug:
                    _context.Debug(message);
                break;

            case Microsoft.Extensions.Logging.LogLevel.Information:
                    _context.Information(message);
                break;

            case Microsoft.Extensions.Logging.LogLevel.Warning:
                    _context.Warning(message);
                break;

            case Microsoft.Extensions.Logging.LogLevel.None:
                // Nichts loggen
                break;
        }
    } 

    private class DisposableScope : IDisposable
    {
        public void Dispose() { }
    }
}
