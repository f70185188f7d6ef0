namespace Doslovno.Core.Settings;

/// <summary>То, что хранилищу настроек нужно от диска.</summary>
public interface ISettingsFileSystem
{
    /// <summary>Полный путь файла настроек.</summary>
    string Path { get; }

    /// <summary>Содержимое файла; null, если файла нет.</summary>
    string? ReadAllText();

    /// <summary>Записывает файл целиком, создавая папку при необходимости.</summary>
    void WriteAllText(string contents);

    /// <summary>Откладывает файл рядом под новым именем и возвращает путь бэкапа.</summary>
    string MoveToBackup();
}
