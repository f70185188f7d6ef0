using System.IO;
using System.Reflection;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Settings;

namespace Doslovno.App.Startup;

/// <summary>
/// Корень композиции: собирает сервисы до показа первого окна — журнал, настройки. Дальше
/// подключаются экземпляровый замок, история, хоткеи, трей. Сборка без глобальных синглтонов:
/// каждый сервис получает зависимости явно, а тесты подменяют файловую систему.
/// </summary>
public sealed class AppComposition
{
    private AppComposition(
        FileLogger logger,
        SettingsStore settingsStore,
        SettingsLoadResult settingsLoad,
        string version)
    {
        Logger = logger;
        SettingsStore = settingsStore;
        SettingsLoad = settingsLoad;
        Version = version;
    }

    /// <summary>Журнал запуска: в нём версия, DPI монитора и ошибки.</summary>
    public FileLogger Logger { get; }

    /// <summary>Хранилище настроек: отсюда каждое сохранение и сброс в умолчания.</summary>
    public SettingsStore SettingsStore { get; }

    /// <summary>Итог загрузки настроек при старте — по нему решаем, что показать пользователю.</summary>
    public SettingsLoadResult SettingsLoad { get; }

    /// <summary>Настройки, с которыми поднялось приложение (для битого файла — умолчания + бэкап).</summary>
    public AppSettings Settings => SettingsLoad.Settings;

    /// <summary>Отображаемая версия приложения.</summary>
    public string Version { get; }

    /// <summary>
    /// Собирает композицию: журнал первым — всё остальное что-то в него пишет. Настройки грузим
    /// вторыми, после журнала: битый файл это событие диагностики, а не его источник.
    /// </summary>
    /// <param name="args">Аргументы командной строки; понимаем <c>--data &lt;путь&gt;</c>.</param>
    /// <param name="logFileSystem">Фейк файловой системы для тестов; по умолчанию реальный диск.</param>
    /// <param name="settingsFileSystem">Фейк для тестов; по умолчанию папка данных.</param>
    public static AppComposition Create(
        string[]? args = null,
        ILogFileSystem? logFileSystem = null,
        ISettingsFileSystem? settingsFileSystem = null)
    {
        // Version comes first because the logger writes it at start, so every log can be matched
        // to a build.
        var version = ResolveVersion();

        var logger = FileLogger.Start(logFileSystem ?? SystemLogFileSystem.Instance, version);
        // The settings path follows --data only when it is given; null lets the settings file
        // system pick its own default folder.
        var dataDirectory = ReadDataArgument(args);
        var settingsStore = new SettingsStore(settingsFileSystem ?? new SystemSettingsFileSystem(
            dataDirectory is null ? null : Path.Combine(dataDirectory, "config.json")));
        // Load runs before the --data line is logged, but after the logger exists, so a broken
        // settings file is still recorded.
        var settingsLoad = settingsStore.Load();

        if (dataDirectory is not null)
        {
            logger.Info($"Каталог данных задан аргументом --data: {dataDirectory}");
        }

        LogSettingsOutcome(logger, settingsStore, settingsLoad);
        return new AppComposition(logger, settingsStore, settingsLoad, version);
    }

    /// <summary>Берёт значение <c>--data &lt;путь&gt;</c> из аргументов, если оно есть.</summary>
    public static string? ReadDataArgument(string[]? args)
    {
        if (args is null)
        {
            return null;
        }

        // The loop stops one short of the end so that a trailing "--data" with no value is ignored
        // rather than read past the array.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], "--data", StringComparison.OrdinalIgnoreCase))
            {
                // The first match wins; a relative path is resolved against the current directory,
                // so "--data x" becomes an absolute folder.
                return Path.GetFullPath(args[index + 1]);
            }
        }

        return null;
    }

    private static string ResolveVersion()
    {
        var assembly = typeof(AppComposition).Assembly;

        // Версия сборки — то, что видит «О программе»: одна на всех, чтобы баг-репорт
        // можно было сопоставить со сборкой. Берём информационную — она несёт номер коммита.
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // SemVer-метаданные после '+' (короткий хэш коммита) пользователю не показываем:
        // на экране — чистый номер релиза.
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // A '+' at index 0 yields 0, not > 0, so a string that is only metadata is returned
            // whole rather than as an empty version.
            var metadataStart = informational.IndexOf('+');
            return metadataStart > 0
                ? informational[..metadataStart]
                : informational;
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Запись журнала о настройках. Умолчания при первом запуске — это нормально и пишутся как
    /// обычная информация, отдельно от предупреждений о битом файле.
    /// </summary>
    private static void LogSettingsOutcome(IAppLogger logger, SettingsStore store, SettingsLoadResult load)
    {
        // Any other status falls through with no log entry.
        switch (load.Status)
        {
            case SettingsLoadStatus.Defaults:
                logger.Info($"Настройки: файла нет, применены значения по умолчанию. {store.Path}");
                break;
            case SettingsLoadStatus.Loaded:
                logger.Info($"Настройки загружены. {store.Path}");
                break;
            case SettingsLoadStatus.Migrated:
                logger.Info($"Настройки: {load.Message}");
                break;
            case SettingsLoadStatus.Quarantined:
                logger.Warning($"Настройки: {load.Message}");
                // A quarantined file may have no backup path; then only the warning with the
                // message is logged.
                if (load.BackupPath is not null)
                {
                    logger.Warning($"Бэкап битого конфига: {load.BackupPath}");
                }

                break;
        }
    }
}
