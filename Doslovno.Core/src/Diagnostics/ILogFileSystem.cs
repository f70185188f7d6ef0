namespace Doslovno.Core.Diagnostics;

/// <summary>То, что журналу нужно от диска: дописать строку в конец файла журнала.</summary>
public interface ILogFileSystem
{
    void AppendLine(string line);
}
