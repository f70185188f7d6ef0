namespace Doslovno.Core.Clipboard;

/// <summary>Что кладётся в буфер обмена.</summary>
public enum ClipboardPayloadKind
{
    Nothing,
    Text,
    Image,
    TextAndImage,
}
