using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Doslovno.Core.Runtime;

/// <summary>
/// Имена ядерных объектов «одного экземпляра на пользователя».
/// </summary>
public static class InstanceNames
{
    /// <summary>
    /// Префикс имен объектов по умолчанию — имя приложения.
    /// </summary>
    public const string DefaultPrefix = "Doslovno";

    /// <summary>
    /// The Local\ namespace scopes these objects to the current session, which is what makes the
    /// guard per user rather than machine-wide.
    /// </summary>
    private const string KernelNamespace = @"Local\";
    private const string MutexSuffix = ".SingleInstance";
    private const string ActivationSuffix = ".Activate";

    /// <summary>
    /// Длина hex-представления хэша каталога: 16 hex-знаков = 8 байт = 64 бита из 256 битов
    /// <see cref="SHA256"/>.
    /// </summary>
    private const int HashHexLength = 16;

    /// <summary>Имена обычного экземпляра.</summary>
    public static InstanceIdentity ForNormalRun(string prefix = DefaultPrefix)
    {
        // The prefix is validated first, because a backslash would be read as a kernel namespace
        // separator.
        ValidatePrefix(prefix);
        return new InstanceIdentity(
            MutexName: KernelNamespace + prefix + MutexSuffix,
            ActivationEventName: KernelNamespace + prefix + ActivationSuffix);
    }

    /// <summary>
    /// Имена экземпляра UI-теста для данного каталога данных: в имена входит хэш пути
    /// (<see cref="HashOf"/>).
    /// </summary>
    public static InstanceIdentity ForDataDirectory(string dataDirectory, string prefix = DefaultPrefix)
    {
        ValidatePrefix(prefix);
        // Including the directory hash lets parallel UI-test runs with different data directories
        // each have their own guard. They also never collide with a normal run because of the
        // .UiTest segment.
        var hash = HashOf(dataDirectory);
        return new InstanceIdentity(
            MutexName: KernelNamespace + prefix + ".UiTest." + hash + MutexSuffix,
            ActivationEventName: KernelNamespace + prefix + ".UiTest." + hash + ActivationSuffix);
    }

    /// <summary>
    /// 16 lower-hex знаков SHA256 от заранее приведенного пути <paramref name="dataDirectory"/>:
    /// слэш как <c>\</c>, без концевого <c>\</c>, регистр вверх.
    /// </summary>
    public static string HashOf(string dataDirectory)
    {
        ArgumentNullException.ThrowIfNull(dataDirectory);

        // Normalisation makes spellings of the same path hash alike. Example: "c:/data/" and
        // "C:\DATA" both become "C:\DATA".
        var normalized = Normalize(dataDirectory);

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));

        var sb = new StringBuilder(HashHexLength);
        // Only the first 8 bytes of the 32-byte digest are used, each written as two lowercase hex
        // digits, giving 16 characters.
        for (var i = 0; i < HashHexLength / 2; i++)
        {
            sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    private static string Normalize(string path)
    {
        var slashed = path.Replace('/', '\\').Trim();

        // Снимаются только концевые слэши.
        var core = slashed.TrimEnd('\\');
        // Trimming a path made only of slashes would leave an empty string. Keeping it as is
        // avoids hashing an empty input for it.
        if (core.Length == 0)
        {
            core = slashed; // путь из одних слэшей остается как есть
        }

        return core.ToUpperInvariant();
    }

    private static void ValidatePrefix(string prefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        if (prefix.Contains('\\', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Префикс имени не может содержать «\\».",
                nameof(prefix));
        }
    }
}
