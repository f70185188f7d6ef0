namespace Doslovno.Core.Text;

/// <summary>Как раскладывать распознанный текст по строкам.</summary>
public enum TextLayoutMode
{
    /// <summary>Строки как на экране.</summary>
    AsOnScreen,

    /// <summary>Сплошной текст: строки абзаца склеены.</summary>
    Continuous,
}
