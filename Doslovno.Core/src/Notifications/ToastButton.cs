namespace Doslovno.Core.Notifications;

/// <summary>Кнопка тоста: какое действие она обозначает и чем подписана.</summary>
/// <param name="Id">Действие кнопки.</param>
/// <param name="Caption">Подпись.</param>
public readonly record struct ToastButton(ToastActionId Id, string Caption)
{
    /// <summary>Кнопка в виде «действие «подпись»».</summary>
    public override string ToString() => $"{Id} «{Caption}»";
}
