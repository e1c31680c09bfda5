using System;
using System.IO;
using Cake.Core.Diagnostics;

namespace Deploy;

public class FileLog : ICakeLog, IDisposable
{
    private readonly StreamWriter _writer;
    private readonly Verbosity _fileVerbosity;
    private readonly ICakeLog _other;

    public FileLog(string fileName, Verbosity fileVerbosity, ICakeLog other)
    {
        // Opens in append mode, so logs from earlier runs are kept.
        _writer = new StreamWriter(fileName, append: true);
        _fileVerbosity = fileVerbosity;
        _other = other;
    }

    /// <summary>
    /// Reflects the console verbosity.
    /// </summary>
    public Verbosity Verbosity { get => _other.Verbosity; set => _other.Verbosity = value; }

    public void Write(Verbosity verbosity, LogLevel level, string format, params object[] args)
    {
        // Filter according to file verbosity; warnings and errors always pass
        if (verbosity > _fileVerbosity && level > LogLevel.Warning)
        {
            return;
        }

        string message = format;
        if (args.Length > 0)
        {
            try
            {
                // Formatting only runs with arguments, so a bare format string with braces is
                // written as is.
                message = string.Format(format, args);
            }
            catch
            {
                // fall back on formatting errors (eg curly braces)
                message = format + " " + string.Join(", ", args);
            }
        }

        // The level is cut to its first three letters, e.g. "Information" becomes "INF".
        _writer.WriteLine($"{DateTime.Now.ToLongTimeString()} [{level.ToString().Substring(0, 3).ToUpper()}] {message}");
        // Flushing every line keeps the file complete if the process ends without Dispose.
        _writer.Flush();
        // pass messages through to other logger (so logging to console)
        _other.Write(verbosity, level, message);
    }

    public void Dispose()
    {
        _writer.Dispose();
    }
}
