/*
 * Writes log entries to a daily file in Folder. Each logger from CreateLogger formats its entry
 * and puts it on one shared bounded queue. A single background thread drains that queue and
 * appends to the file, so callers never touch the file themselves. The constructor first deletes
 * files older than 14 days, then starts the writer, and Dispose closes the queue.
 */
using System.Collections.Concurrent;
using System.Text;

namespace TorreNex.Host.Install;

/// <summary>Small rolling log under %LOCALAPPDATA%\torreNex2\logs, so a mum-and-dad install has something to copy from when something goes wrong.</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>The logs folder.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torreNex2", "logs");

    /// <summary>
    /// With a capacity of 10000, TryAdd with no timeout drops a line rather than block the caller
    /// when the queue is full.
    /// </summary>
    private readonly BlockingCollection<string> _lines = new(10000);
    private readonly Thread _writer;

    public FileLoggerProvider()
    {
        Directory.CreateDirectory(Folder);
        foreach (var old in Directory.EnumerateFiles(Folder, "torrenex-*.log")
                     .Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14)))
        {
            try { File.Delete(old); } catch (IOException) { }
        }
        _writer = new Thread(Write) { IsBackground = true, Name = "torreNex log" };
        _writer.Start();
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, _lines);

    private void Write()
    {
        foreach (var line in _lines.GetConsumingEnumerable())
        {
            // The file name is built per line from the local date, so a run past midnight moves on
            // to a new file, and a line that hits an IOException is dropped.
            try { File.AppendAllText(Path.Combine(Folder, $"torrenex-{DateTime.Now:yyyyMMdd}.log"), line, Encoding.UTF8); }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        _lines.CompleteAdding();
        // Waits at most two seconds for queued lines to be written.
        _writer.Join(TimeSpan.FromSeconds(2));
    }

    private sealed class FileLogger(string category, BlockingCollection<string> lines) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Information && level != LogLevel.None;

        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            // The level is cut to four letters, so Warning gives "WARN" and Information gives
            // "INFO", as in "14:03:22 INFO Category: message".
            var line = $"{DateTime.Now:HH:mm:ss} {level.ToString()[..4].ToUpperInvariant()} {category}: {formatter(state, exception)}{Environment.NewLine}";
            if (exception is not null) line += exception + Environment.NewLine;
            lines.TryAdd(line);
        }
    }
}
