namespace Doslovno.Core.Recognition;

/// <summary>Язык распознанного текста.</summary>
public enum TextLanguage
{
    Unknown,
    Russian,
    English,

    /// <summary>Русский и английский вперемешку.</summary>
    Mixed,
}
