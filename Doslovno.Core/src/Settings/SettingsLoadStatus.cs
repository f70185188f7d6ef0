namespace Doslovno.Core.Settings;

/// <summary>Чем кончилась загрузка настроек при старте.</summary>
public enum SettingsLoadStatus
{
    /// <summary>Файла нет — значения по умолчанию.</summary>
    Defaults,

    /// <summary>Файл текущего формата прочитан.</summary>
    Loaded,

    /// <summary>Файл прежнего формата прочитан и пересохранён в текущем.</summary>
    Migrated,

    /// <summary>Файл не читается: отложен в бэкап, применены значения по умолчанию.</summary>
    Quarantined,
}
