using System.Globalization;

namespace Doslovno.Core.Diagnostics;

/// <summary>
/// Журнал в файл: строка запуска с версией, затем по строке на каждый вызов —
/// время, уровень, сообщение; у предупреждений и ошибок — тип и текст исключения.
/// </summary>
public sealed class FileLogger : IAppLogger
{
    private readonly ILogFileSystem _fileSystem;
    private readonly object _gate = new();

    private FileLogger(ILogFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>Открывает журнал и пишет строку запуска с версией.</summary>
    public static FileLogger Start(ILogFileSystem fileSystem, string version)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        var logger = new FileLogger(fileSystem);
        logger.Write("START", $"Doslovno {version}, {Environment.OSVersion}, .NET {Environment.Version}");
        return logger;
    }

    public void Debug(string message) => Write("DEBUG", message);

    public void Info(string message) => Write("INFO", message);

    public void Warning(string message, Exception? exception = null) => Write("WARN", message, exception);

    public void Error(string message, Exception exception) => Write("ERROR", message, exception);

    public void Capture(CaptureMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        Write("CAPTURE", metrics.ToString());
    }

    private void Write(string level, string message, Exception? exception = null)
    {
        var text = exception is null ? message : $"{message} [{exception.GetType().Name}: {exception.Message}]";
        // Line breaks inside a message are flattened so that every call stays one line of the file.
        text = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        var stamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);
        var line = $"{stamp} {level,-7} {text}";

        lock (_gate)
        {
            try
            {
                _fileSystem.AppendLine(line);
            }
            catch (IOException)
            {
                // A log that cannot be written must not take the caller down with it.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
