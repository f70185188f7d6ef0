namespace Doslovno.Core.Diagnostics;

/// <summary>
/// Журнал приложения. Распознанный текст сюда не пишется никогда: только события,
/// ошибки и метрики захвата.
/// </summary>
public interface IAppLogger
{
    void Debug(string message);

    void Info(string message);

    void Warning(string message, Exception? exception = null);

    void Error(string message, Exception exception);

    /// <summary>Метрики одного распознавания — без текста.</summary>
    void Capture(CaptureMetrics metrics);
}
