/*
 * Shows a recognition outcome. The outcome's PNG is decoded into a frozen preview bitmap, that
 * bitmap is optionally scanned for barcodes, and both go to the view model together with a
 * save-path callback. A decode or scan failure is logged and leaves the preview or the barcodes
 * null. Mouse down, move and up on the preview track a drag. On release, a drag that reaches
 * MinDragDip on both axes is mapped from preview DIPs to image pixels, offset by the region's
 * top-left corner and raised as ReRecognizeRequested.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Doslovno.App.Services;
using Doslovno.App.ViewModels;
using Doslovno.Core.Clipboard;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Geometry;
using Doslovno.Ocr.Barcodes;
using Doslovno.Ocr.Imaging;

namespace Doslovno.App.Windows;

/// <summary>
/// Окно результата: превью области, правка текста, чипы сущностей, штрихкод и кнопки
/// копирования. Всё состояние — в <see cref="ResultWindowViewModel"/>; здесь только картинка
/// превью, выделение фрагмента мышью и диалог сохранения.
/// </summary>
public partial class ResultWindow : Window
{
    /// <summary>Drags shorter than this, in preview DIPs, are treated as a click.</summary>
    private const double MinDragDip = 4;

    /// <summary>
    /// Supplies the capture time for the default file name and the region origin for
    /// ToScreenPixels.
    /// </summary>
    private readonly PipelineOutcome _outcome;
    /// <summary>
    /// Set only between mouse down and mouse up on the preview, in preview DIPs and not yet
    /// clamped.
    /// </summary>
    private Point? _dragStart;

    /// <summary>Фрагмент превью, выделенный мышью, в экранных пикселях исходной области.</summary>
    public event Action<PixelRect>? ReRecognizeRequested;

    /// <param name="detectBarcodes">Искать штрихкоды и QR-коды на картинке (настройка распознавания).</param>
    public ResultWindow(PipelineOutcome outcome, IAppLogger logger, bool detectBarcodes)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(logger);
        _outcome = outcome;

        InitializeComponent();

        // A null bitmap means no preview: barcode search is skipped and mouse down never starts a
        // drag.
        var bitmap = Decode(outcome.Image, logger);
        PreviewImage.Source = bitmap;
        var barcodes = detectBarcodes && bitmap is not null ? ReadBarcodes(bitmap, logger) : null;

        ViewModel = new ResultWindowViewModel(
            outcome,
            new WpfClipboardWriter(),
            new ClipboardRetryPolicy(),
            logger,
            barcodes,
            PickSavePath);
        DataContext = ViewModel;
    }

    public ResultWindowViewModel ViewModel { get; }

    private string? PickSavePath()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Сохранить текст",
            Filter = "Текст (*.txt)|*.txt|Все файлы (*.*)|*.*",
            DefaultExt = ".txt",
            FileName = $"Дословно {_outcome.Region.CapturedAt.ToLocalTime():yyyy-MM-dd HH-mm}.txt",
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog yields a null
        // path.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private static BitmapSource? Decode(ClipboardImage? image, IAppLogger logger)
    {
        if (image is null || image.IsEmpty)
            return null;

        try
        {
            // OnLoad reads all pixels while the decoder is built, so disposing the stream at the
            // end of the using does not affect the frame.
            using var stream = new MemoryStream(image.PngBytes);
            var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            // Freezing makes the frame immutable, so it can be shown and read for barcodes.
            frame.Freeze();
            return frame;
        }
        catch (Exception ex)
        {
            logger.Warning("Окно результата: превью не читается.", ex);
            return null;
        }
    }

    /// <summary>Штрихкоды на картинке области; раскладывает PNG в BGRA для ZXing.</summary>
    private static IReadOnlyList<DetectedBarcode>? ReadBarcodes(BitmapSource bitmap, IAppLogger logger)
    {
        try
        {
            // Whatever the PNG's own format, Bgra32 gives 4 bytes per pixel. A 300-pixel-wide
            // image has a 1200-byte stride and a buffer of 1200 × height bytes.
            var bgra = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            var stride = bgra.PixelWidth * 4;
            var pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);
            var found = new BarcodeReader().Read(new PixelBuffer(bgra.PixelWidth, bgra.PixelHeight, PixelFormatKind.Bgra32, pixels));
            logger.Debug($"Окно результата: кодов найдено {found.Count}.");
            return found;
        }
        catch (Exception ex)
        {
            logger.Warning("Окно результата: поиск штрихкодов не удался.", ex);
            return null;
        }
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (PreviewImage.Source is null)
            return;

        _dragStart = e.GetPosition(PreviewImage);
        // Mouse capture keeps move and up events arriving when the pointer leaves the image.
        PreviewSurface.CaptureMouse();
        UpdateSelectionBox(_dragStart.Value);
        SelectionBox.Visibility = Visibility.Visible;
        e.Handled = true;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is null)
            return;

        UpdateSelectionBox(e.GetPosition(PreviewImage));
    }

    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart is not { } start)
            return;

        _dragStart = null;
        PreviewSurface.ReleaseMouseCapture();
        SelectionBox.Visibility = Visibility.Collapsed;

        // Both ends are clamped to the image. A drag under 4 DIPs on either axis, for example 100
        // × 3, counts as a click and does nothing.
        var end = Clamp(e.GetPosition(PreviewImage));
        start = Clamp(start);
        if (Math.Abs(end.X - start.X) < MinDragDip || Math.Abs(end.Y - start.Y) < MinDragDip)
            return;

        var rect = ToScreenPixels(start, end);
        if (!rect.IsEmpty)
            ReRecognizeRequested?.Invoke(rect);
    }

    private void UpdateSelectionBox(Point current)
    {
        // On mouse down _dragStart is already set, so the box starts at zero size at the press
        // point.
        var start = Clamp(_dragStart ?? current);
        current = Clamp(current);
        Canvas.SetLeft(SelectionBox, Math.Min(start.X, current.X));
        Canvas.SetTop(SelectionBox, Math.Min(start.Y, current.Y));
        SelectionBox.Width = Math.Abs(current.X - start.X);
        SelectionBox.Height = Math.Abs(current.Y - start.Y);
    }

    private Point Clamp(Point point) => new(
        Math.Clamp(point.X, 0, PreviewImage.ActualWidth),
        Math.Clamp(point.Y, 0, PreviewImage.ActualHeight));

    /// <summary>
    /// Preview DIPs → image pixels (the image is drawn uniformly scaled to the element's actual
    /// size) → screen pixels, by adding the region's top-left corner.
    /// </summary>
    private PixelRect ToScreenPixels(Point a, Point b)
    {
        if (PreviewImage.Source is not BitmapSource bitmap || PreviewImage.ActualWidth <= 0 || PreviewImage.ActualHeight <= 0)
            return PixelRect.Empty;

        // Rounding goes outward and is capped at the bitmap size. For an 800-pixel bitmap drawn
        // 400 DIPs wide the scale is 2, so DIP x 10.3 to 50.6 gives pixel edges 20 and 102.
        var scaleX = bitmap.PixelWidth / PreviewImage.ActualWidth;
        var scaleY = bitmap.PixelHeight / PreviewImage.ActualHeight;
        var left = (int)Math.Floor(Math.Min(a.X, b.X) * scaleX);
        var top = (int)Math.Floor(Math.Min(a.Y, b.Y) * scaleY);
        var right = Math.Min(bitmap.PixelWidth, (int)Math.Ceiling(Math.Max(a.X, b.X) * scaleX));
        var bottom = Math.Min(bitmap.PixelHeight, (int)Math.Ceiling(Math.Max(a.Y, b.Y) * scaleY));
        var region = _outcome.Region.Rect;
        // For a region at (1920, 100), image edge 20 becomes screen x 1940.
        return PixelRect.FromBounds(left, top, right, bottom).Offset(region.X, region.Y);
    }
}
