namespace Doslovno.Core.Settings;

/// <summary>Итог загрузки настроек.</summary>
/// <param name="Status">Что произошло с файлом.</param>
/// <param name="Settings">Настройки, с которыми работать дальше.</param>
/// <param name="Message">Пояснение для журнала.</param>
/// <param name="BackupPath">Куда отложен нечитаемый файл; null, если не откладывали.</param>
public sealed record SettingsLoadResult(
    SettingsLoadStatus Status,
    AppSettings Settings,
    string Message,
    string? BackupPath);
