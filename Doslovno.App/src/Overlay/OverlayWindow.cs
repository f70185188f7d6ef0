/*
 * Shows a full-screen, topmost copy of the captured screen frame and lets the user pick a region
 * on it by dragging, by nudging with arrow keys, by hovering a window, or by taking a whole
 * monitor. Mouse and key handlers turn WPF positions into physical desktop pixels with ToPhysical,
 * replace the SelectionFrame held in _selection, and call UpdateVisuals and UpdateMagnifier to
 * redraw. Mouse moves, mouse presses and key presses report activity to an OverlayLifecycle, which
 * also receives focus loss, Escape and one-second watchdog ticks, and is handed CloseSurface as
 * its way to close the window. Confirm asks the lifecycle to begin recognition, closes, then
 * raises RegionConfirmed, while Ctrl+C closes and raises CopyImageRequested instead. _toDevice
 * stays 1 until SourceInitialized sets the real scale.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Doslovno.App.Capture;
using Doslovno.Core.Geometry;
using Doslovno.Core.Overlay;
using Doslovno.Core.Selection;
using Point = System.Windows.Point;

namespace Doslovno.App.Overlay;

/// <summary>Полноэкранная поверхность выбора области поверх снимка экрана.
/// Клавиатурой владеет окно целиком, а не фокус.</summary>
public sealed partial class OverlayWindow : Window
{
    /// <summary>
    /// Gates showing, selecting, recognizing and closing; its recorded transitions are exposed
    /// through the Transitions property.
    /// </summary>
    private readonly OverlayLifecycle _lifecycle;
    private readonly ScreenFrame _frame;
    private readonly VirtualDesktop _desktop;
    /// <summary>
    /// Built once from the frame's pixels and frozen; backs both the full-screen image and every
    /// magnifier crop.
    /// </summary>
    private readonly BitmapSource _snapshot;
    /// <summary>
    /// Forwards each tick to the lifecycle's watchdog; started in ShowOverlay and stopped on either
    /// close path.
    /// </summary>
    private readonly DispatcherTimer _watchdog;

    private readonly Canvas _canvas;
    private readonly Path _dimPath;
    private readonly Rectangle _frameRect;
    private readonly List<Rectangle> _handles;
    private readonly Border _badge;
    private readonly TextBlock _badgeText;
    private readonly Border _hints;
    private readonly TextBlock _hintsText;
    private readonly Border _magnifier;
    private readonly Image _magnifierImage;
    private readonly TextBlock _magnifierLabel;

    private SelectionFrame? _selection;
    // Where the cursor grabbed the frame being moved, from the frame's top-left corner.
    private (int X, int Y) _grabOffset;
    /// <summary>
    /// Toggled by Tab or Space; in WindowPick a click confirms the hovered window instead of
    /// starting a drag.
    /// </summary>
    private SelectionMode _mode;
    /// <summary>
    /// Bounds of the window under the cursor clipped to the frame, or null when none was found or
    /// the mode has just been switched.
    /// </summary>
    private PixelRect? _windowPick;
    /// <summary>
    /// Horizontal component of the device transform, e.g. 1.5 at 144 DPI; every DIP-to-pixel
    /// conversion multiplies or divides by it.
    /// </summary>
    private double _toDevice = 1;
    /// <summary>
    /// Set by CloseSurface before Close so OnClosedExternally can tell a lifecycle close from any
    /// other and does not report it back to the lifecycle.
    /// </summary>
    private bool _closedThroughLifecycle;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    public OverlayWindow(ScreenFrame frame, VirtualDesktop desktop, Func<DateTimeOffset>? clock = null)
    {
        _frame = frame ?? throw new ArgumentNullException(nameof(frame));
        _desktop = desktop ?? throw new ArgumentNullException(nameof(desktop));
        // Without an injected clock the lifecycle reads local time; CloseSurface is the only route
        // by which it closes the window.
        _lifecycle = new OverlayLifecycle(clock ?? (() => DateTimeOffset.Now), CloseSurface);

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = true;
        Cursor = Cursors.Cross;
        WindowStartupLocation = WindowStartupLocation.Manual;

        _snapshot = ToBitmap(frame);

        var image = new Image { Source = _snapshot, Stretch = Stretch.Fill };
        // Nearest-neighbour scaling keeps snapshot pixels hard-edged when Stretch.Fill maps the
        // 96-DPI bitmap onto the window.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);

        _dimPath = new Path { Fill = OverlayPalette.Dim };
        _frameRect = new Rectangle
        {
            Stroke = OverlayPalette.Accent,
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent,
        };
        _handles = [];
        _canvas = new Canvas();

        _badgeText = Mono(11, FontWeights.Bold, OverlayPalette.TextOnAccent);
        _badge = new Border
        {
            Background = OverlayPalette.Accent,
            Padding = new Thickness(6, 2, 6, 2),
            Child = _badgeText,
            Visibility = Visibility.Collapsed,
        };

        _hintsText = Mono(11, FontWeights.Normal, OverlayPalette.HintText, HintFor(SelectionMode.FreeRegion));
        // A11y: текст подсказки указывает РЕЖИМ, а значит и то, что сделает Enter — нужен собственный ключ.
        AutomationProperties.SetAutomationId(_hintsText, "Overlay.Hints");
        _hints = new Border
        {
            Background = OverlayPalette.PanelBackground,
            BorderBrush = OverlayPalette.PanelBorder,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 5, 12, 5),
            Child = _hintsText,
        };

        // The 11x11 crop from UpdateMagnifier fills 121 units, so each source pixel becomes an
        // 11-unit block, kept sharp by nearest-neighbour scaling.
        _magnifierImage = new Image { Width = 121, Height = 121 };
        RenderOptions.SetBitmapScalingMode(_magnifierImage, BitmapScalingMode.NearestNeighbor);
        _magnifierLabel = Mono(10, FontWeights.Normal, OverlayPalette.HintText);
        _magnifier = new Border
        {
            Background = OverlayPalette.PanelBackground,
            BorderBrush = OverlayPalette.PanelBorder,
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        // The two one-unit rectangles are centred over the image, so they cross at
                        // the middle pixel of the crop, which is the one under the cursor.
                        Children =
                        {
                            _magnifierImage,
                            new Rectangle
                            {
                                Width = 121, Height = 1,
                                Fill = OverlayPalette.Crosshair,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new Rectangle
                            {
                                Width = 1, Height = 121,
                                Fill = OverlayPalette.Crosshair,
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                        },
                    },
                    new Border
                    {
                        BorderBrush = OverlayPalette.PanelBorder,
                        BorderThickness = new Thickness(0, 1, 0, 0),
                        Padding = new Thickness(6, 2, 6, 2),
                        Child = _magnifierLabel,
                    },
                },
            },
            Visibility = Visibility.Collapsed,
        };

        // Ручки выделения: 8 квадратов, управляемых из рендера.
        for (var index = 0; index < 8; index++)
        {
            var handle = new Rectangle { Width = 7, Height = 7, Fill = OverlayPalette.Accent, Visibility = Visibility.Collapsed };
            _handles.Add(handle);
            _canvas.Children.Add(handle);
        }

        // Inserting at index 0 puts the dim layer beneath the handles added above; the frame,
        // badge, hints and magnifier are appended after the handles and draw over them.
        _canvas.Children.Insert(0, _dimPath);
        _canvas.Children.Add(_frameRect);
        _canvas.Children.Add(_badge);
        _canvas.Children.Add(_hints);
        _canvas.Children.Add(_magnifier);

        // The snapshot sits behind the canvas in the grid, so dimming and the frame are painted
        // over the frozen screen.
        Content = new Grid { Children = { image, _canvas } };

        _watchdog = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        // Background priority lets input and rendering run ahead of watchdog checks.
        _watchdog.Tick += (_, _) => _lifecycle.TickWatchdog();

        SourceInitialized += OnSourceInitialized;
        // Losing activation is reported to the lifecycle, which decides whether that ends the
        // overlay.
        Deactivated += (_, _) => _lifecycle.NotifyFocusLost();
        Closed += OnClosedExternally;

        MouseMove += OnOverlayMouseMove;
        MouseLeftButtonDown += OnOverlayMouseDown;
        MouseLeftButtonUp += OnOverlayMouseUp;
        KeyDown += OnOverlayKeyDown;
    }

    /// <summary>Подтверждённая область и монитор, на котором она лежит.</summary>
    public event Action<PixelRect, MonitorInfo>? RegionConfirmed;

    /// <summary>Ctrl+C на выбранной области.</summary>
    public event Action<PixelRect>? CopyImageRequested;

    public IReadOnlyList<OverlayTransition> Transitions => _lifecycle.Transitions;

    /// <summary>Показывает поверхность, если жизненный цикл это допускает.</summary>
    public void ShowOverlay()
    {
        // When the lifecycle refuses, the window stays hidden and the watchdog never starts.
        if (_lifecycle.EnsureShown() is false)
        {
            return;
        }

        base.Show();
        Activate();
        _watchdog.Start();
    }

    // === Курсор ===

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The HWND and its device transform exist only from this event on, so _toDevice is taken
        // here.
        var source = (HwndSource)PresentationSource.FromVisual(this)!;
        _toDevice = source.CompositionTarget.TransformToDevice.M11;
        // Окно встаёт на границы прямоугольника кадра в физических пикселях, а не на DIP-сетку WPF.
        // HWND_TOPMOST, 0x0040 SWP_SHOWWINDOW.
        var bounds = _frame.Bounds;
        SetWindowPos(source.Handle, -1, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0040);
    }

    private void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        _lifecycle.NoteActivity();
        var point = ToPhysical(e.GetPosition(this));

        // In window-pick mode a click confirms the window found by the last hover, if any; no drag
        // starts.
        if (_mode == SelectionMode.WindowPick)
        {
            if (_windowPick is { } window) Confirm(window);
            return;
        }

        // Захват ручки текущего выделения.
        if (_selection is { } current)
        {
            // The hit tolerance is 6 DIP converted to pixels and rounded up: at scale 1.25 that is
            // ceil(7.5) = 8.
            var handle = current.HitTest(point.X, point.Y, (int)Math.Ceiling(6 * _toDevice));
            if (handle != ResizeHandle.None)
            {
                _selection = current.WithActiveHandle(handle);
                // Stored for any grabbed handle, but only the Move branch of OnOverlayMouseMove
                // reads it.
                _grabOffset = (point.X - current.Rect.X, point.Y - current.Rect.Y);
                CaptureMouse();
                return;
            }
        }

        // A press away from every handle starts a fresh frame at the cursor within the frame
        // bounds and tells the lifecycle a selection began.
        _selection = SelectionFrame.Begin(_frame.Bounds, point.X, point.Y, 1);
        _lifecycle.BeginSelection();
        CaptureMouse();
        UpdateVisuals();
    }

    private void OnOverlayMouseMove(object sender, MouseEventArgs e)
    {
        _lifecycle.NoteActivity();
        var point = ToPhysical(e.GetPosition(this));

        // Hover tracking runs only while the button is up.
        if (_mode == SelectionMode.WindowPick && e.LeftButton == MouseButtonState.Released)
        {
            // Find takes physical desktop coordinates; the result is intersected with the captured
            // frame.
            _windowPick = WindowUnderCursorLocator.Find(point.X, point.Y) is { } found
                ? found.Bounds.Intersect(_frame.Bounds)
                : null;
            UpdateVisuals();
            UpdateMagnifier(point.X, point.Y);
            return;
        }

        if (_selection is { } current && e.LeftButton == MouseButtonState.Pressed)
        {
            // Move subtracts the grab offset so the frame keeps its place under the cursor:
            // grabbed 30, 20 inside and the cursor at 500, 400 puts the corner at 470, 380; other
            // handles resize toward the cursor.
            _selection = current.ActiveHandle switch
            {
                ResizeHandle.None => current,
                ResizeHandle.Move => current.MoveTo(point.X - _grabOffset.X, point.Y - _grabOffset.Y),
                _ => current.ResizeTo(current.ActiveHandle, point.X, point.Y),
            };
            UpdateVisuals();
        }

        // The magnifier follows the cursor whether or not a drag is under way.
        UpdateMagnifier(point.X, point.Y);
    }

    private void OnOverlayMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Capture is released before any early return so the window never keeps the mouse.
        ReleaseMouseCapture();
        if (_selection is not { } current) return;
        _selection = current.Release();

        // Mouse up confirms at once after a drag, move or resize that leaves a non-empty
        // rectangle; an empty one keeps the frame and waits for more input.
        if (_selection.Value.Rect is { IsEmpty: false } rect)
        {
            Confirm(rect);
        }
    }

    // === Клавиатура (scope-free: владеет окно, не фокус) ===

    private void OnOverlayKeyDown(object sender, KeyEventArgs e)
    {
        _lifecycle.NoteActivity();
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                _lifecycle.NotifyEscapePressed();
                break;

            // Enter is handled only with a non-empty selection; otherwise it falls out of the
            // switch unhandled.
            case Key.Enter when _selection is { Rect.IsEmpty: false } enter:
                e.Handled = true;
                Confirm(enter.Rect);
                break;

            case Key.Tab or Key.Space:
                e.Handled = true;
                _mode = _mode == SelectionMode.FreeRegion ? SelectionMode.WindowPick : SelectionMode.FreeRegion;
                // Clearing the pick stops a window from the old mode being shown until the next
                // hover finds one.
                _windowPick = null;
                _hintsText.Text = HintFor(_mode);
                UpdateVisuals();
                break;

            case Key.A:
                e.Handled = true;
                SelectCurrentMonitor();
                break;

            // The exact equality means Ctrl+Shift+C does not match.
            case Key.C when Keyboard.Modifiers == ModifierKeys.Control:
                e.Handled = true;
                if (_selection is { Rect.IsEmpty: false } copyable)
                {
                    // The rectangle is read before closing; this path closes as UserConfirmed
                    // without asking the lifecycle to begin recognition.
                    var rect = copyable.Rect;
                    _lifecycle.EnsureClosed(OverlayCloseReason.UserConfirmed);
                    CopyImageRequested?.Invoke(rect);
                }
                break;

            case Key.Left or Key.Up or Key.Right or Key.Down when _selection is { } nudged:
                e.Handled = true;
                // Shift asks Nudge for its coarse step.
                var coarse = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                // Down is the only key left for the default arm.
                var (dx, dy) = e.Key switch
                {
                    Key.Left => (-1, 0),
                    Key.Right => (1, 0),
                    Key.Up => (0, -1),
                    _ => (0, 1),
                };
                _selection = nudged.Nudge(dx, dy, coarse);
                UpdateVisuals();
                break;
        }
    }

    private static string HintFor(SelectionMode mode) => mode == SelectionMode.WindowPick
        ? "Режим: окно под курсором · Enter — распознать · Esc — отмена · Tab — свободная область · A — весь монитор"
        : "Режим: свободная область · Enter — распознать · Esc — отмена · Tab — окно под курсором · A — весь монитор · Ctrl+C — картинка";

    private void SelectCurrentMonitor()
    {
        // Uses the current pointer position, since A can be pressed without a mouse event.
        var point = ToPhysical(Mouse.GetPosition(this));
        // Если курсор не над монитором (укладка прихотлива), берём основной.
        var monitor = _desktop.FindByPoint(point.X, point.Y) ?? _desktop.Primary;
        // The whole monitor becomes the selection, limited by the frame bounds.
        _selection = SelectionFrame.Create(_frame.Bounds, monitor.Bounds, 1);
        _lifecycle.BeginSelection();
        UpdateVisuals();
    }

    // === Перевод схемы в фигуры ===

    /// <summary>Подтверждает область: закрывает поверхность и сообщает область вместе с её монитором.</summary>
    private void Confirm(PixelRect rect)
    {
        // If the lifecycle does not allow recognition, nothing closes and no event is raised.
        if (_lifecycle.BeginRecognition() is false)
        {
            return;
        }

        // A rectangle not matched to a monitor is reported with the primary one.
        var monitor = _desktop.FindByRect(rect) ?? _desktop.Primary;
        // Closing before raising the event means handlers run with the overlay already closed.
        _lifecycle.EnsureClosed(OverlayCloseReason.UserConfirmed);
        RegionConfirmed?.Invoke(rect, monitor);
    }

    /// <summary>Точки восьми ручек выделения.</summary>
    private static List<(int X, int Y)> HandlePoints(SelectionFrame frame) =>
    [
        frame.PointOf(ResizeHandle.Left), frame.PointOf(ResizeHandle.Right),
        frame.PointOf(ResizeHandle.Top), frame.PointOf(ResizeHandle.Bottom),
        frame.PointOf(ResizeHandle.TopLeft), frame.PointOf(ResizeHandle.TopRight),
        frame.PointOf(ResizeHandle.BottomLeft), frame.PointOf(ResizeHandle.BottomRight),
    ];

    /// <summary>Подсказки — по центру сверху.</summary>
    private void PositionHints()
    {
        // Forcing layout makes ActualWidth reflect the current hint text before centring.
        _hints.UpdateLayout();
        Canvas.SetLeft(_hints, (ActualWidth - _hints.ActualWidth) / 2);
        Canvas.SetTop(_hints, 16);
    }

    private void UpdateMagnifier(int physicalX, int physicalY)
    {
        // A point outside the captured frame hides the magnifier.
        if (_frame.ToFramePoint(physicalX, physicalY) is not var (frameX, frameY))
        {
            _magnifier.Visibility = Visibility.Collapsed;
            return;
        }

        // An 11x11 square centred on the cursor, clamped to the snapshot; near an edge it shrinks
        // but is still drawn into the same image.
        var source = new PixelRect(frameX - 5, frameY - 5, 11, 11)
            .ClampTo(new PixelRect(0, 0, _snapshot.PixelWidth, _snapshot.PixelHeight));
        if (source.IsEmpty)
        {
            _magnifier.Visibility = Visibility.Collapsed;
            return;
        }

        _magnifierImage.Source = new CroppedBitmap(_snapshot, new Int32Rect(source.X, source.Y, source.Width, source.Height));
        // The label shows desktop pixel coordinates, not coordinates within the frame.
        _magnifierLabel.Text = $"{physicalX}, {physicalY}";

        // Placement uses the DIP cursor position, since Canvas coordinates are in DIPs.
        var cursor = Mouse.GetPosition(this);
        _magnifier.Visibility = Visibility.Visible;
        _magnifier.UpdateLayout();
        // The magnifier sits 24 units below-right of the cursor and flips to the other side on any
        // axis where it would overflow the window.
        var x = cursor.X + 24;
        var y = cursor.Y + 24;
        if (x + _magnifier.ActualWidth > ActualWidth) x = cursor.X - _magnifier.ActualWidth - 24;
        if (y + _magnifier.ActualHeight > ActualHeight) y = cursor.Y - _magnifier.ActualHeight - 24;
        Canvas.SetLeft(_magnifier, x);
        Canvas.SetTop(_magnifier, y);
    }

    /// <summary>
    /// Scales by _toDevice, rounds, and adds the frame origin: at scale 1.5 with the frame at
    /// (-1920, 0), DIP (100, 40) becomes (-1770, 60).
    /// </summary>
    private (int X, int Y) ToPhysical(Point dip) => (
        _frame.Bounds.X + (int)Math.Round(dip.X * _toDevice),
        _frame.Bounds.Y + (int)Math.Round(dip.Y * _toDevice));

    /// <summary>
    /// Inverse of ToPhysical without rounding, so fractional DIP edges line up with physical
    /// pixels.
    /// </summary>
    private Rect ToDip(PixelRect r) => new(
        (r.X - _frame.Bounds.X) / _toDevice, (r.Y - _frame.Bounds.Y) / _toDevice,
        r.Width / _toDevice, r.Height / _toDevice);

    private void CloseSurface()
    {
        // The timer is stopped before Close so no tick reaches the lifecycle afterward.
        _watchdog.Stop();
        _closedThroughLifecycle = true;
        Close();
    }

    private void OnClosedExternally(object? sender, EventArgs e)
    {
        _watchdog.Stop();
        // Only a close the lifecycle did not start is reported, as ExternalClose.
        if (_closedThroughLifecycle is false)
        {
            _lifecycle.EnsureClosed(OverlayCloseReason.ExternalClose);
        }
    }

    private static BitmapSource ToBitmap(ScreenFrame frame)
    {
        // At 96 DPI one bitmap pixel is one DIP before the window stretches it to its physical
        // size.
        var bitmap = BitmapSource.Create(frame.Pixels.Width, frame.Pixels.Height, 96, 96, PixelFormats.Bgra32, null, frame.Pixels.ToArray(), frame.Pixels.Stride);
        // Freezing makes the bitmap immutable so the main image and the magnifier crops can share
        // it.
        bitmap.Freeze();
        return bitmap;
    }

    private static TextBlock Mono(double size, FontWeight weight, Brush brush, string text = "") => new()
    {
        Text = text,
        FontFamily = OverlayPalette.Mono,
        FontSize = size,
        FontWeight = weight,
        Foreground = brush,
    };
}
