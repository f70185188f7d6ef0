/*
 * Puts text, a PNG image or both on the Windows clipboard through WPF. Each write builds a fresh
 * DataObject and hands it over with copy set to true, so the data stays available after the
 * application exits. All three writes go through OnSta, which runs them on the application
 * dispatcher thread when one exists.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Doslovno.Core.Clipboard;

namespace Doslovno.App.Services;

/// <summary>Записывает результат в буфер обмена Windows.</summary>
public sealed class WpfClipboardWriter : IClipboardWriter
{
    public void WriteText(string text) => OnSta(() =>
    {
        var data = new DataObject();
        data.SetText(text);
        System.Windows.Clipboard.SetDataObject(data, copy: true);
    });

    public void WriteImage(ClipboardImage image) => OnSta(() =>
    {
        var data = new DataObject();
        data.SetImage(Decode(image));
        System.Windows.Clipboard.SetDataObject(data, copy: true);
    });

    public void WriteTextAndImage(string text, ClipboardImage image) => OnSta(() =>
    {
        // One DataObject carries both formats, so a single clipboard set offers text and image and
        // the pasting program picks the format.
        var data = new DataObject();
        data.SetText(text);
        data.SetImage(Decode(image));
        System.Windows.Clipboard.SetDataObject(data, copy: true);
    });

    /// <summary>Буфер обмена WPF доступен только из потока STA; при необходимости запись маршалируется в него.</summary>
    private static void OnSta(Action write)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a running Application the write runs on the calling thread, which must then be
        // STA itself; Invoke is synchronous, so clipboard exceptions reach the caller.
        if (dispatcher is null || dispatcher.CheckAccess())
            write();
        else
            dispatcher.Invoke(write);
    }

    /// <summary>Декодирует PNG в замороженную картинку для буфера обмена.</summary>
    private static BitmapSource Decode(ClipboardImage image)
    {
        using var stream = new MemoryStream(image.PngBytes);
        // OnLoad decodes the pixels immediately, so the bitmap stays usable after the stream is
        // disposed; only the first frame is taken.
        BitmapSource source = new PngBitmapDecoder(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        source.Freeze();
        return source;
    }
}
