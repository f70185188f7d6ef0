namespace Doslovno.Core.Text;

/// <summary>
/// One entity matched inside a recognized text: category, exact substring, and position.
/// </summary>
/// <param name="Kind">The category of the entity.</param>
/// <param name="Value">The exact substring taken from the source text.</param>
/// <param name="Start">Zero-based start index of <c>Value</c> in the source text.</param>
/// <param name="Length">Length of <c>Value</c> in characters.</param>
public readonly record struct ExtractedEntity(EntityKind Kind, string Value, int Start, int Length)
{
    /// <summary>Zero-based exclusive end index of the entity inside the source text.</summary>
    public int End => Start + Length;

    /// <summary>Returns <c>true</c> if the half-open ranges of two entities intersect.</summary>
    public bool OverlapsWith(ExtractedEntity other) => Start < other.End && End > other.Start;

    /// <summary>
    /// Shows only kind and value; position is left out.
    /// </summary>
    public override string ToString() => $"{Kind}: {Value}";
}
