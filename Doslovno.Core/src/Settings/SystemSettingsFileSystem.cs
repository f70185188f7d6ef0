using System.Globalization;

namespace Doslovno.Core.Settings;

/// <summary>
/// Файл настроек на диске. Без пути — <c>config.json</c> в папке Doslovno перемещаемых
/// данных пользователя (<c>%APPDATA%\Doslovno</c>).
/// </summary>
public sealed class SystemSettingsFileSystem : ISettingsFileSystem
{
    public SystemSettingsFileSystem(string? path)
    {
        Path = path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Doslovno",
            "config.json");
    }

    public string Path { get; }

    public string? ReadAllText() => File.Exists(Path) ? File.ReadAllText(Path) : null;

    public void WriteAllText(string contents)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        File.WriteAllText(Path, contents);
    }

    public string MoveToBackup()
    {
        // The time in the name keeps an earlier backup from being overwritten: config.json.broken-20261214-091255.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var backup = $"{Path}.broken-{stamp}";
        for (var n = 2; File.Exists(backup); n++)
        {
            backup = $"{Path}.broken-{stamp}-{n}";
        }

        File.Move(Path, backup);
        return backup;
    }
}
