namespace Doslovno.Core.Notifications;

/// <summary>Действие кнопки тоста.</summary>
public enum ToastActionId
{
    /// <summary>Открыть результат в окне.</summary>
    OpenInWindow,

    /// <summary>Открыть историю.</summary>
    History,

    /// <summary>Выделить область заново.</summary>
    SelectAgain,

    /// <summary>Включить улучшение мелкого текста и повторить.</summary>
    EnhanceSmallText,

    /// <summary>Скопировать захваченную картинку.</summary>
    CopyImage,

    /// <summary>Повторить запись в буфер.</summary>
    Retry,
}
