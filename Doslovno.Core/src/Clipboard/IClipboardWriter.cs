namespace Doslovno.Core.Clipboard;

/// <summary>Исполнитель записи в буфер обмена: ядро решает, что писать, а он — как.</summary>
public interface IClipboardWriter
{
   void WriteText(string text);

   void WriteImage(ClipboardImage image);

   void WriteTextAndImage(string text, ClipboardImage image);
}

/// <summary>
/// Картинка для буфера — готовые байты PNG и её размер в пикселах.
/// </summary>
/// <remarks>
/// Картинка уже закодирована: дальше её незачем раскладывать обратно, ведь буфер
/// Windows всё равно хранит PNG. Ширина и высота — в пикселах.
/// </remarks>
public sealed record ClipboardImage(byte[] PngBytes, int PixelWidth, int PixelHeight)
{
   /// <summary>Байты PNG.</summary>
   public byte[] PngBytes { get; init; } = PngBytes;

   /// <summary>Ширина в пикселах.</summary>
   public int PixelWidth { get; init; } = PixelWidth;

   /// <summary>Высота в пикселах.</summary>
   public int PixelHeight { get; init; } = PixelHeight;

   /// <summary>Сколько байт PNG.</summary>
   public int ByteCount => PngBytes.Length;

   /// <summary>Пустая картинка — нет байт или нулевой размер.</summary>
   public bool IsEmpty => PngBytes.Length == 0 || PixelWidth <= 0 || PixelHeight <= 0;

   /// <summary>
   /// Shows size and byte count only, so logging a request never dumps the PNG bytes.
   /// </summary>
   public override string ToString() => $"ClipboardImage {PixelWidth}x{PixelHeight}, {ByteCount} B";
}

/// <summary>
/// Что писать в буфер и в каком виде.
/// </summary>
/// <remarks>
/// Письмо в буфер — внешний эффект, который ядро производит, но не исполняет: исполнитель
/// (<see cref="IClipboardWriter"/>) стоит за интерфейсом, чтобы ядро собирало решение
/// «что именно записать» и не зависело от WPF.
/// </remarks>
public sealed record ClipboardWriteRequest(ClipboardPayloadKind Kind, string Text, ClipboardImage? Image = null)
{
   /// <summary>Заглушка: писать нечего — и писатель ничего не трогает.</summary>
   public static readonly ClipboardWriteRequest Nothing = new(
      ClipboardPayloadKind.Nothing, "", null);

   /// <summary>Надо ли передавать текст.</summary>
   public bool HasText => Kind is ClipboardPayloadKind.Text or ClipboardPayloadKind.TextAndImage;

   /// <summary>Надо ли передавать картинку.</summary>
   public bool HasImage => Kind is ClipboardPayloadKind.Image or ClipboardPayloadKind.TextAndImage;

   /// <summary>Длина текста, символов.</summary>
   public int TextLength => Text.Length;

   /// <summary>
   /// Image may be null for text-only requests, hence the "нет" fallback instead of a null
   /// reference.
   /// </summary>
   public override string ToString() =>
      $"ClipboardWriteRequest {Kind}, текст {TextLength} симв., картинка {Image?.ToString() ?? "нет"}";
}

/// <summary>
/// Писатель для <see cref="ClipboardWriteRequest"/> — выбирает штатный метод
/// <see cref="IClipboardWriter"/> по виду содержимого.
/// </summary>
public static class ClipboardWriterExtensions
{
   public static void Write(this IClipboardWriter writer, ClipboardWriteRequest request)
   {
      ArgumentNullException.ThrowIfNull(writer);
      ArgumentNullException.ThrowIfNull(request);

      // Kind Nothing and any unlisted value fall through with no call, so the writer does nothing
      // for them.
      switch (request.Kind)
      {
         case ClipboardPayloadKind.Text:
         {
            writer.WriteText(request.Text);
            break;
         }

         case ClipboardPayloadKind.Image:
         {
            // Image is passed as is, even when null; the request does not check that it matches
            // Kind.
            writer.WriteImage(request.Image);
            break;
         }

         case ClipboardPayloadKind.TextAndImage:
         {
            // Text and image go in one call so both formats can be placed on the clipboard
            // together rather than one write replacing the other.
            writer.WriteTextAndImage(request.Text, request.Image);
            break;
         }
      }
   }
}
