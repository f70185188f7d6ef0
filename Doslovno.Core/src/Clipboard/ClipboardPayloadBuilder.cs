using Doslovno.Core.Recognition;
using Doslovno.Core.Settings;
using Doslovno.Core.Text;

namespace Doslovno.Core.Clipboard;

/// <summary>
/// Решает, что положить в буфер после распознавания, по настройкам копирования.
/// </summary>
public static class ClipboardPayloadBuilder
{
   /// <summary>
   /// Текст — после пост-обработки в режиме <see cref="CopySettings.DefaultTextMode"/>, вид — по
   /// <see cref="CopySettings.Payload"/>. Чего нет, того не кладём; нет ничего — <see cref="ClipboardPayloadKind.Nothing"/>.
   /// </summary>
   public static ClipboardWriteRequest Build(RecognitionResult result, CopySettings copy, ClipboardImage? image)
   {
      ArgumentNullException.ThrowIfNull(result);
      ArgumentNullException.ThrowIfNull(copy);

      var text = TextPostProcessor.Process(result, copy.DefaultTextMode);
      var hasText = !string.IsNullOrWhiteSpace(text);
      var picture = image is { IsEmpty: false } ? image : null;

      // With TextAndImage a missing half is dropped and the other half still goes out.
      return copy.Payload switch
      {
         ClipboardPayload.Text when hasText => new ClipboardWriteRequest(ClipboardPayloadKind.Text, text),
         ClipboardPayload.Image when picture is not null => new ClipboardWriteRequest(ClipboardPayloadKind.Image, "", picture),
         ClipboardPayload.TextAndImage when hasText && picture is not null =>
            new ClipboardWriteRequest(ClipboardPayloadKind.TextAndImage, text, picture),
         ClipboardPayload.TextAndImage when hasText => new ClipboardWriteRequest(ClipboardPayloadKind.Text, text),
         ClipboardPayload.TextAndImage when picture is not null =>
            new ClipboardWriteRequest(ClipboardPayloadKind.Image, "", picture),
         _ => ClipboardWriteRequest.Nothing,
      };
   }

   /// <summary>Текст одной строкой: переносы — в пробелы.</summary>
   public static ClipboardWriteRequest BuildSingleLine(string text)
   {
      var line = TextPostProcessor.ToSingleLine(text);
      return line.Length == 0 ? ClipboardWriteRequest.Nothing : new ClipboardWriteRequest(ClipboardPayloadKind.Text, line);
   }
}
