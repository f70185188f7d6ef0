/*
 * Test helpers for the services. MemoryLog collects appended log lines in a list that tests can
 * inspect. TempFolder creates a uniquely named directory under the system temp path and deletes it
 * with its contents on dispose.
 */
using Doslovno.Core.Diagnostics;

namespace Doslovno.Tests.Services;

/// <summary>A log kept in memory.</summary>
internal sealed class MemoryLog : ILogFileSystem
{
    public List<string> Lines { get; } = [];

    public void AppendLine(string line) => Lines.Add(line);
}

/// <summary>A temporary folder removed on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so every instance gets a separate
    /// folder.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "doslovno-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
