/*
 * Writes log entries as lines to one text file. Each entry opens the file, appends and closes it
 * again under a process-wide lock, so several providers on the same file never write over each
 * other and readers can open it at any time.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace NorbeLia.AppLogic.App;

public sealed class LogFileLoggerProvider : ILoggerProvider
{
    private static readonly Lock WriteLock = new();
    private readonly string _filePath;

    public LogFileLoggerProvider(string filePath)
    {
        _filePath = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this);

    private void Write(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        lock (WriteLock)
        {
            try
            {
                using var stream = new FileStream(_filePath, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                stream.Write(bytes);
            }
            catch (IOException)
            {
                // A log that cannot be written must not fail what is being logged.
            }
        }
    }

    public void Dispose()
    {
    }

    private sealed class FileLogger(LogFileLoggerProvider provider) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel is >= LogLevel.Information and < LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logLevel}: {formatter(state, exception)}\n";
            if (exception != null)
                line += exception + "\n";
            provider.Write(line);
        }
    }
}
