using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Doslovno.Core.Settings;

/// <summary>
/// Чтение и запись <see cref="AppSettings"/> в JSON. Файл несёт номер формата
/// (<c>Version</c>); файл без номера или с меньшим читается и пересохраняется в текущем.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>Номер формата, который пишет это хранилище.</summary>
    private const int CurrentVersion = 1;

    private const string VersionProperty = "Version";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Keeps the file readable by hand: "Ctrl+Shift" instead of "Ctrl\u002BShift".
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
        // A null where a section or string belongs makes the file unreadable instead of leaving a
        // null inside the settings.
        RespectNullableAnnotations = true,
        // Computed read-only members (HotkeySettings.All, HotkeyBinding.IsEmpty) are not settings
        // and stay out of the file.
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                static info =>
                {
                    if (info.Kind != JsonTypeInfoKind.Object)
                    {
                        return;
                    }

                    for (var i = info.Properties.Count - 1; i >= 0; i--)
                    {
                        if (info.Properties[i].Set is null)
                        {
                            info.Properties.RemoveAt(i);
                        }
                    }
                },
            },
        },
    };

    private readonly ISettingsFileSystem _fileSystem;

    public SettingsStore(ISettingsFileSystem fileSystem)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    /// <summary>Полный путь файла настроек.</summary>
    public string Path => _fileSystem.Path;

    /// <summary>Загружает настройки; нечитаемый файл откладывает в бэкап и отдаёт умолчания.</summary>
    public SettingsLoadResult Load()
    {
        var text = _fileSystem.ReadAllText();
        if (text is null)
        {
            return new SettingsLoadResult(SettingsLoadStatus.Defaults, new AppSettings(), "файла нет", null);
        }

        AppSettings settings;
        int version;
        try
        {
            var root = JsonNode.Parse(text) as JsonObject
                ?? throw new JsonException("в корне файла не объект");
            version = root[VersionProperty] is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;
            settings = root.Deserialize<AppSettings>(Options)
                ?? throw new JsonException("пустой объект настроек");
        }
        catch (JsonException ex)
        {
            var backup = _fileSystem.MoveToBackup();
            return new SettingsLoadResult(
                SettingsLoadStatus.Quarantined,
                new AppSettings(),
                $"файл не читается ({ex.Message}), применены значения по умолчанию",
                backup);
        }

        if (version < CurrentVersion)
        {
            Save(settings);
            return new SettingsLoadResult(
                SettingsLoadStatus.Migrated,
                settings,
                $"файл формата {version} перенесён в формат {CurrentVersion}",
                null);
        }

        return new SettingsLoadResult(SettingsLoadStatus.Loaded, settings, "загружены", null);
    }

    /// <summary>Сохраняет настройки целиком в текущем формате.</summary>
    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var root = JsonSerializer.SerializeToNode(settings, Options)!.AsObject();
        root.Insert(0, VersionProperty, CurrentVersion);
        _fileSystem.WriteAllText(root.ToJsonString(Options));
    }
}
