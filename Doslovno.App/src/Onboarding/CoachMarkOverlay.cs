using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Doslovno.App.Capture;
using Brushes = System.Windows.Media.Brushes;

namespace Doslovno.App.Onboarding;

/// <summary>
/// Тур по первому запуску: последовательность подписанных «пузырей» поверх окна-хозяина.
/// Прозрачное окно следует за хозяином, оставляя полоску заголовка открытой,
/// и обводит рамкой элемент текущего шага.
/// </summary>
public sealed class CoachMarkOverlay : Window
{
    /// <summary>
    /// The height in device-independent units that the overlay leaves uncovered at the top of the
    /// host, so the host's title bar stays reachable.
    /// </summary>
    private const double TitleBarInset = 34;
    private readonly Window _followed;
    private readonly IReadOnlyList<CoachStep> _steps;
    private readonly Border _highlight;
    private readonly Border _callout;
    private readonly TextBlock _title;
    private readonly TextBlock _body;
    private readonly TextBlock _counter;
    private readonly Button _back;
    private readonly Button _next;
    private readonly Canvas _canvas = new();
    private int _index;
    private bool _finishedRaised;
    private bool _closed;

    private CoachMarkOverlay(Window followed, IReadOnlyList<CoachStep> steps)
    {
        _followed = followed;
        _steps = steps;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = true;
        Owner = followed;
        // The Topmost setting is copied once at construction. Later changes on the host are not
        // followed.
        Topmost = followed.Topmost;

        var accent = FindBrush("BrushAccent", Color.FromRgb(0xFF, 0xB3, 0x47));
        var baseBrush = FindBrush("BrushBase", Color.FromRgb(0x0A, 0x0B, 0x0C));
        var line = FindBrush("BrushLineStrong", Color.FromRgb(0x3A, 0x41, 0x42));
        var text = FindBrush("BrushText", Color.FromRgb(0xE6, 0xE9, 0xE4));
        var dim = FindBrush("BrushTextDim", Color.FromRgb(0x8C, 0x94, 0x8C));
        var mono = new FontFamily("pack://application:,,,/Assets/Fonts/#JetBrains Mono");
        var sans = new FontFamily("pack://application:,,,/Assets/Fonts/#IBM Plex Sans");

        _highlight = new Border
        {
            BorderBrush = accent,
            BorderThickness = new Thickness(2),
            Background = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
        };
        _title = new TextBlock { FontFamily = mono, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = accent };
        _body = new TextBlock
        {
            FontFamily = sans,
            FontSize = 11.5,
            Foreground = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 10),
            LineHeight = 17,
        };
        _counter = new TextBlock { FontFamily = mono, FontSize = 10, Foreground = dim, VerticalAlignment = VerticalAlignment.Center };
        _back = CoachButton("НАЗАД", mono, text, line);
        _next = CoachButton("ДАЛЕЕ", mono, baseBrush, accent);
        var skip = CoachButton("ПРОПУСТИТЬ", mono, dim, Brushes.Transparent);
        _back.Click += (_, _) => Move(-1);
        _next.Click += (_, _) => Move(1);
        skip.Click += (_, _) => Finish(false);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        actions.Children.Add(_counter);
        actions.Children.Add(skip);
        actions.Children.Add(_back);
        actions.Children.Add(_next);
        var content = new StackPanel { Width = 280 };
        content.Children.Add(_title);
        content.Children.Add(_body);
        content.Children.Add(actions);
        _callout = new Border
        {
            Background = baseBrush,
            BorderBrush = line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            Child = content,
        };
        Identify(_title, "Coach.Title");
        Identify(_body, "Coach.Body");
        Identify(_counter, "Coach.Counter");
        Identify(_back, "Coach.Back");
        Identify(_next, "Coach.Next");
        Identify(skip, "Coach.Skip");

        _canvas.Children.Add(_highlight);
        _canvas.Children.Add(_callout);
        Content = _canvas;
        // These handlers keep the host referencing the overlay. Finish removes every one of them,
        // so any handler added here must also be removed there.
        _followed.LocationChanged += OnFollowedChanged;
        _followed.SizeChanged += OnFollowedChanged;
        _followed.StateChanged += OnFollowedChanged;
        _followed.IsVisibleChanged += OnFollowedVisibleChanged;
        _followed.Closed += OnFollowedClosed;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Finish(false);
        };
        // The system close shortcut closes the overlay without Skip or Escape; the tour is then
        // finished as skipped, and the window that is already closed is not closed again.
        Closed += (_, _) =>
        {
            _closed = true;
            Finish(false);
        };
    }

    /// <summary>Запускает тур; followed — окно-хозяин, с которого тур снимает геометрию.</summary>
    public static CoachMarkOverlay Start(Window followed, IReadOnlyList<CoachStep> steps)
    {
        ArgumentNullException.ThrowIfNull(followed);
        ArgumentNullException.ThrowIfNull(steps);
        // An empty list is rejected because ShowStep(0) would index past the end.
        if (steps.Count == 0)
            throw new ArgumentException("Тур без шагов не имеет смысла.", nameof(steps));
        var overlay = new CoachMarkOverlay(followed, steps);
        // Geometry is set before Show so the window first appears over the host, not at a default
        // position.
        overlay.Reposition();
        overlay.Show();
        // ShowStep runs after Show because placement reads ActualWidth and ActualHeight, which are
        // zero until the window is laid out.
        overlay.ShowStep(0);
        return overlay;
    }

    /// <summary>Тур закрыт: finishedAll=false — пропуск, true — пройден до конца.</summary>
    public event Action<bool>? Completed;

    /// <summary>
    /// Переходит на соседний шаг; за последним шагом тур завершается.
    /// </summary>
    private void Move(int delta)
    {
        var index = _index + delta;
        // Pressing Next on the last step (index == Count) is the only path that reports the tour
        // as completed in full.
        if (index >= _steps.Count)
        {
            Finish(true);
            return;
        }

        // Back on the first step does nothing. The button is also collapsed there.
        if (index < 0)
            return;
        ShowStep(index);
    }

    /// <summary>
    /// Показывает шаг с заданным номером.
    /// </summary>
    private void ShowStep(int index)
    {
        _index = index;
        var step = _steps[index];
        // Prepare runs before placement so it can reveal or scroll to the target, for example by
        // opening a panel.
        step.Prepare?.Invoke();
        _title.Text = step.Title;
        _body.Text = step.Body;
        // The trailing spaces separate the counter from the Skip button in the horizontal row.
        _counter.Text = $"{index + 1} / {_steps.Count}   ";
        _back.Visibility = index == 0 ? Visibility.Collapsed : Visibility.Visible;
        _next.Content = index == _steps.Count - 1 ? "ГОТОВО" : "ДАЛЕЕ";
        PlaceForTarget(step);
        // Prepare может изменить раскладку — повторяем позиционирование после неё.
        _ = Dispatcher.BeginInvoke(() => PlaceForTarget(step),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Обводит цель шага рамкой и ставит рядом пузырь.
    /// </summary>
    private void PlaceForTarget(CoachStep step)
    {
        // Target is evaluated on every placement, because the element may be recreated or hidden
        // between steps.
        var target = step.Target();
        if (target == null || !target.IsVisible)
        {
            _highlight.Visibility = Visibility.Collapsed;
            // Цель скрыта: пузырь по центру.
            Canvas.SetLeft(_callout, (ActualWidth - 280) / 2);
            Canvas.SetTop(_callout, (ActualHeight - 120) / 2);
            return;
        }

        try
        {
            // Цель может лежать за пределами области прокрутки — прокручиваем к ней
            // прежде, чем снимать координаты.
            target.BringIntoView();
            target.UpdateLayout();
            // PointToScreen throws InvalidOperationException when the target is not connected to a
            // presentation source. The catch below falls back to centring.
            var at = target.PointToScreen(new Point(0, 0));
            var local = PointFromScreen(at);
            _highlight.Visibility = Visibility.Visible;
            // The frame is 6 units larger on each side. A 100×30 target gets a 112×42 frame at
            // (x−6, y−6).
            _highlight.Width = target.ActualWidth + 12;
            _highlight.Height = target.ActualHeight + 12;
            Canvas.SetLeft(_highlight, local.X - 6);
            Canvas.SetTop(_highlight, local.Y - 6);
            PlaceCallout(new Rect(local.X - 6, local.Y - 6, _highlight.Width, _highlight.Height));
        }
        catch (InvalidOperationException)
        {
            _highlight.Visibility = Visibility.Collapsed;
            Canvas.SetLeft(_callout, (ActualWidth - 280) / 2);
            Canvas.SetTop(_callout, (ActualHeight - 120) / 2);
        }
    }

    /// <summary>
    /// Располагает пузырь под рамкой (или над ней, если снизу не хватает места),
    /// зажимая его внутри оверлея.
    /// </summary>
    private void PlaceCallout(Rect highlight)
    {
        // Forces measurement so the real callout size is known before the fit test. Otherwise
        // 280×120 is assumed.
        _callout.UpdateLayout();
        var height = _callout.ActualHeight > 0 ? _callout.ActualHeight : 120;
        var width = _callout.ActualWidth > 0 ? _callout.ActualWidth : 280;
        var top = highlight.Bottom + 12;
        // If the space below is too small, the callout goes above the frame. With frame bottom
        // 400, height 150 and overlay height 500: 412+150 > 500, so top = frameTop − 162.
        if (top + height > ActualHeight)
            top = highlight.Top - height - 12;
        // Math.Max keeps the upper clamp bound at least 8. Without it, a window narrower than the
        // callout would make max < min and Math.Clamp would throw.
        var left = Math.Clamp(highlight.Left, 8, Math.Max(8, ActualWidth - width - 8));
        top = Math.Clamp(top, 8, Math.Max(8, ActualHeight - height - 8));
        Canvas.SetLeft(_callout, left);
        Canvas.SetTop(_callout, top);
    }

    /// <summary>
    /// Снимает геометрию оверлея с окна-хозяина.
    /// </summary>
    private void Reposition()
    {
        // Left, Top and ActualWidth of a maximized window report its restored bounds, so the work
        // area of the host's own monitor is used instead, turned from its pixels into units.
        if (_followed.WindowState == WindowState.Maximized)
        {
            var centre = _followed.PointToScreen(new Point(_followed.ActualWidth / 2, _followed.ActualHeight / 2));
            var desktop = MonitorEnumerator.Enumerate();
            var monitor = desktop.FindByPoint((int)centre.X, (int)centre.Y) ?? desktop.Primary;
            var pixels = monitor.WorkArea;
            var scale = monitor.Dpi.Factor;
            var work = new Rect(pixels.Left / scale, pixels.Top / scale, pixels.Width / scale, pixels.Height / scale); // полоска заголовка остаётся снаружи
            Left = work.Left;
            Top = work.Top + TitleBarInset;
            Width = work.Width;
            Height = work.Height - TitleBarInset;
            return;
        }

        Left = _followed.Left;
        Top = _followed.Top + TitleBarInset;
        // The minimums of 100×80 keep the overlay valid while the host reports a zero or tiny
        // size, for example before its first layout.
        Width = Math.Max(100, _followed.ActualWidth);
        Height = Math.Max(80, _followed.ActualHeight - TitleBarInset);
    }

    /// <summary>
    /// Следует за окном-хозяином и переставляет рамку и пузырь текущего шага.
    /// </summary>
    private void OnFollowedChanged(object? sender, EventArgs e)
    {
        // StateChanged also arrives here. A minimized host hides the overlay, and the next size or
        // state change shows it again.
        if (_followed.WindowState == WindowState.Minimized)
        {
            // Хозяин свёрнут: прячем оверлей.
            Hide();
            return;
        }

        if (_followed.IsVisible && !IsVisible)
            Show();
        Reposition();
        // This guard keeps an index out of range from throwing after a step-count change. _index
        // never exceeds Count − 1 in the shown code.
        if (_index < _steps.Count)
            PlaceForTarget(_steps[_index]);
    }

    /// <summary>
    /// Показывает или скрывает оверлей вслед за видимостью хозяина.
    /// </summary>
    private void OnFollowedVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (_followed.IsVisible)
            Show();
        else
            Hide();
    }

    /// <summary>
    /// Закрывает тур, когда окно-хозяин закрывается.
    /// </summary>
    private void OnFollowedClosed(object? sender, EventArgs e) => Finish(false);

    /// <summary>
    /// Закрывает оверлей, отписывается от хозяина и сообщает результат.
    /// </summary>
    private void Finish(bool finishedAll)
    {
        // Close, Escape, Skip and the host's Closed event can all reach here. The flag makes
        // Completed fire exactly once.
        if (_finishedRaised)
            return;
        _finishedRaised = true;
        _followed.LocationChanged -= OnFollowedChanged;
        _followed.SizeChanged -= OnFollowedChanged;
        _followed.StateChanged -= OnFollowedChanged;
        _followed.IsVisibleChanged -= OnFollowedVisibleChanged;
        _followed.Closed -= OnFollowedClosed;
        // The overlay is closed before Completed is raised, so handlers see the tour already gone.
        if (!_closed)
            Close();
        Completed?.Invoke(finishedAll);
    }

    /// <summary>
    /// Присваивает элементу идентификатор автоматизации.
    /// </summary>
    private static void Identify(System.Windows.UIElement element, string id) =>
        AutomationProperties.SetAutomationId(element, id);

    /// <summary>
    /// Создаёт кнопку тура.
    /// </summary>
    private static Button CoachButton(string caption, FontFamily font, System.Windows.Media.Brush foreground, System.Windows.Media.Brush background)
    {
        return new Button
        {
            Content = caption,
            FontFamily = font,
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = foreground,
            Background = background,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
    }

    /// <summary>
    /// Берёт кисть из ресурсов приложения или создаёт замороженную запасную.
    /// </summary>
    private static SolidColorBrush FindBrush(string key, Color fallback) =>
        (System.Windows.Application.Current?.TryFindResource(key) as SolidColorBrush)
        ?? Freeze(new SolidColorBrush(fallback));

    /// <summary>
    /// Замораживает кисть и возвращает её.
    /// </summary>
    private static SolidColorBrush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }
}

/// <summary>Шаг тура: что подписать и к какому элементу привязать рамку.</summary>
public sealed record CoachStep(
    string Title,
    string Body,
    Func<FrameworkElement?> Target,
    Action? Prepare = null);
