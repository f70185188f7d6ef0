namespace Doslovno.Core.Notifications;

/// <summary>Вид тоста: определяет его значок и цвет.</summary>
public enum ToastKind
{
    Success,
    Error,
    Warning,
    Info,
}
