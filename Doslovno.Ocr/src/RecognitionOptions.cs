namespace Doslovno.Ocr;

/// <summary>Параметры распознавания, передаваемые движку.</summary>
/// <param name="Languages">Языки, с моделями которых работает движок.</param>
/// <param name="EnhanceSmallText">
/// Увеличивать ли мелкий текст перед распознаванием. <c>true</c> — апскейл +
/// бинаризация; <c>false</c> — подавать изображение как есть.
/// </param>
/// <param name="AutoInvertDarkThemes">Автоматически инвертировать скриншоты с тёмной темой.</param>
/// <param name="DetectBarcodes">Распознавать штрихкоды на отдельном проходе по изображению.</param>
public readonly record struct RecognitionOptions(
    RecognitionLanguages Languages,
    bool EnhanceSmallText,
    bool AutoInvertDarkThemes,
    bool DetectBarcodes)
{
    /// <summary>Параметры по умолчанию: русский и английский, всё автоматическое.</summary>
    public static readonly RecognitionOptions Default = new(
        RecognitionLanguages.RussianAndEnglish,
        EnhanceSmallText: true,
        AutoInvertDarkThemes: true,
        DetectBarcodes: true);
}
