using System.Runtime.InteropServices;
using System.Windows.Threading;
using Doslovno.App.Capture;
using Doslovno.App.Overlay;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Geometry;
using Doslovno.Core.Notifications;
using Doslovno.Core.Settings;

namespace Doslovno.App.Services;

/// <summary>
/// Управляет жизнью одного оверлея: захват экрана, показ, выделение, конфирм. Отдельный класс,
/// чтобы <c>App</c> не знал про кадры и мониторы: он только зовёт хоткеи и показывает тосты.
/// Один захват за раз — оверлей один, повторный хоткей просто поднимает окно.
/// </summary>
public sealed class CaptureController
{
    private readonly IAppLogger _logger;
    private readonly IScreenCapture _capture;
    private readonly RecognitionPipeline _pipeline;
    private readonly CaptureExclusion _exclusion;
    private OverlayWindow? _overlay;
    private Func<AppSettings>? _settingsAccessor;

    public CaptureController(
        IAppLogger logger, IScreenCapture capture, RecognitionPipeline pipeline, CaptureExclusion exclusion)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        _exclusion = exclusion ?? throw new ArgumentNullException(nameof(exclusion));
    }

    /// <summary>Распознавание завершилось: App решает, показывать ли тост или открыть окно результата.</summary>
    public event Action<PipelineOutcome>? Completed;

    /// <summary>Нужен тост, не связанный с итогом распознавания (пустой результат, нет клавиатуры).</summary>
    public event Action<ToastModel>? ToastRequested;

    /// <summary>
    /// Открывает оверлей. Захват всех мониторов — синхронный вызов, на его время экран
    /// статичен, что и есть эффект «заморозки». Если оверлей уже открыт — просто поднимаем его.
    /// </summary>
    public void BeginCapture()
    {
        // Only one overlay exists at a time; a repeated hotkey raises it and takes no new
        // snapshot.
        if (_overlay is not null)
        {
            _overlay.Activate();
            return;
        }

        ScreenFrame frame;
        try
        {
            // The capture runs on the calling thread, so the picture is fixed before the overlay
            // appears.
            frame = _capture.CaptureVirtualDesktop();
        }
        catch (Exception ex)
        {
            _logger.Error("Снимок экрана не удался.", ex);
            // A failed snapshot is reported with the same "nothing recognised" toast as an empty
            // result.
            ToastRequested?.Invoke(ToastFactory.NothingRecognized(imageAvailable: false));
            return;
        }

        _logger.Info($"Захват: {frame}.");
        var desktop = MonitorEnumerator.Enumerate();
        var overlay = new OverlayWindow(frame, desktop, null);
        overlay.RegionConfirmed += (region, monitor) => RecognizeAsync(region, monitor);
        overlay.CopyImageRequested += CopyImageOnly;
        // Clearing _overlay on Closed is what allows the next BeginCapture to build a new overlay.
        overlay.Closed += (_, _) =>
        {
            _overlay = null;
            _logger.Debug($"Оверлей закрыт, переходов: {overlay.Transitions.Count}.");
        };
        // Exclusion needs the window handle, which exists only from SourceInitialized, so
        // registration waits for it.
        overlay.SourceInitialized += (_, _) => _exclusion.Register(overlay);
        // The field is set before ShowOverlay so that a hotkey during showing finds the open
        // overlay.
        _overlay = overlay;
        overlay.ShowOverlay();
    }

    /// <summary>Повторить с последней области: без оверлея, прямо на захват и OCR.</summary>
    public async Task RepeatLastAsync()
    {
        var outcome = await _pipeline.RepeatLastAsync(MonitorEnumerator.Enumerate(), default);
        // A null outcome means there is no last region to repeat.
        if (outcome is null)
        {
            ToastRequested?.Invoke(ToastFactory.NothingRecognized(imageAvailable: false));
            return;
        }

        RaiseCompleted(outcome);
    }

    /// <summary>Захват всего монитора под курсором одним хоткеем, без оверлея — для статических экранов.</summary>
    public async Task CaptureFullMonitorAsync()
    {
        var desktop = MonitorEnumerator.Enumerate();
        var cursor = CursorPosition();
        // When the cursor lies on no known monitor, the primary monitor is used.
        var monitor = desktop.FindByPoint(cursor.X, cursor.Y) ?? desktop.Primary;
        var outcome = await _pipeline.RecognizeRegionAsync(monitor.Bounds, monitor, default);
        RaiseCompleted(outcome);
    }

    /// <summary>
    /// Распознавание, которое не держит UI: оверлей уже закрылся. Ошибки не валят процесс:
    /// пишем в журнал и показываем честный тост «не распознал».
    /// </summary>
    private async Task RecognizeAsync(PixelRect region, MonitorInfo monitor)
    {
        try
        {
            var outcome = await _pipeline.RecognizeRegionAsync(region, monitor, default);
            RaiseCompleted(outcome);
        }
        catch (Exception ex)
        {
            _logger.Error("Распознавание не удалось.", ex);
            ToastRequested?.Invoke(ToastFactory.NothingRecognized(imageAvailable: false));
        }
    }

    private void RaiseCompleted(PipelineOutcome outcome)
    {
        // События уходят на UI-поток: обработчики двигают окна.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application, or already on the UI thread, handlers run at once; otherwise they
        // are queued to the dispatcher.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Completed?.Invoke(outcome);
        }
        else
        {
            dispatcher.BeginInvoke(() => Completed?.Invoke(outcome));
        }
    }

    /// <summary>PNG фрагмента в буфер — без OCR.</summary>
    private void CopyImageOnly(PixelRect region)
    {
        try
        {
            var frame = _capture.CaptureRegion(region);
            var png = PngCodec.EncodePng(frame.Pixels);
            new WpfClipboardWriter().WriteImage(png);
            // The toast reads current settings through the accessor, or defaults when UseSettings
            // was never called.
            ToastRequested?.Invoke(ToastFactory.Copied("Картинка скопирована", CurrentSettingsOrDefault()));
        }
        catch (Exception ex)
        {
            _logger.Error("Копирование картинки не удалось.", ex);
        }
    }

    private AppSettings CurrentSettingsOrDefault() => _settingsAccessor?.Invoke() ?? new AppSettings();

    /// <summary>Источник актуальных настроек; без него используются умолчания.</summary>
    public void UseSettings(Func<AppSettings> accessor) => _settingsAccessor = accessor;

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    private static (int X, int Y) CursorPosition()
    {
        // The result of GetCursorPos is ignored; on failure the point stays (0, 0).
        GetCursorPos(out var point);
        return (point.X, point.Y);
    }

    private struct Point
    {
        public int X;
        public int Y;
    }
}
