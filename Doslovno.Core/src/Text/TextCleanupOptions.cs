namespace Doslovno.Core.Text;

/// <summary>
/// Switches for the individual cleanup steps of <see cref="TextPostProcessor.Process(string?, TextLayoutMode, TextCleanupOptions?)"/>.
/// Everything is on by default.
/// </summary>
public sealed record TextCleanupOptions
{
    /// <summary>
    /// Only a trailing '-' or soft hyphen after a letter is joined, and a plain '-' only when the
    /// next line starts lowercase.
    /// </summary>
    public bool JoinHyphenatedWords { get; init; } = true;

    public bool RemoveInvisibleCharacters { get; init; } = true;

    public bool CollapseSpaces { get; init; } = true;

    public bool TrimLines { get; init; } = true;

    /// <summary>
    /// Covers both U+00A0 and U+202F; turning them into plain spaces lets the later space
    /// collapsing treat them as ordinary gaps.
    /// </summary>
    public bool NormalizeNonBreakingSpaces { get; init; } = true;

    public bool CollapseBlankLines { get; init; } = true;

    /// <summary>All steps on.</summary>
    public static readonly TextCleanupOptions Default = new();

    /// <summary>All steps off.</summary>
    public static readonly TextCleanupOptions None = new()
    {
        JoinHyphenatedWords = false,
        RemoveInvisibleCharacters = false,
        CollapseSpaces = false,
        TrimLines = false,
        NormalizeNonBreakingSpaces = false,
        CollapseBlankLines = false,
    };
}
