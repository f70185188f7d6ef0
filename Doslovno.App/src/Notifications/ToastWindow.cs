/*
 * Builds a notification window entirely in code from a ToastModel and drives its timed life. The
 * constructor assembles the visual tree and a DispatcherTimer. Loaded starts the entrance
 * animation, the countdown bar and the timer together, so the bar reaches zero as the timer fires.
 * Closing goes through CloseToast, from either the timer or a button click, and the window closes
 * itself once the fade-out finishes. Brushes come from application resources when present and from
 * built-in colors otherwise.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Doslovno.Core.Notifications;

namespace Doslovno.App.Notifications;

/// <summary>
/// Borderless toast in the Dark Film chrome: status colour, mono title, data snippet,
/// action row, and a lifetime line that doubles as the countdown bar.
///
/// Lifecycle: Show → fade/slide in → visible for <see cref="ToastModel.Lifetime"/> → fade and
/// slide down → close. Any action button starts closing the toast and raises
/// <see cref="ActionInvoked"/> so the caller never waits out the animation to act on a click.
/// </summary>
public sealed class ToastWindow : Window
{
    /// <summary>
    /// Ticks once after Lifetime to begin closing; CloseToast stops it so it cannot tick again
    /// during the fade-out.
    /// </summary>
    private readonly DispatcherTimer _lifetime;
    private readonly ToastModel _model;

    public ToastWindow(ToastModel model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // A toast must never steal focus from the application the user is reading.
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = Brushes.Transparent;
        // AllowsTransparency, which WPF only permits with WindowStyle.None, lets the transparent
        // background and the opacity fades show what is behind the window.
        AllowsTransparency = true;

        // BuildContent subscribes its own Loaded handler for the countdown bar, so that handler is
        // registered before OnLoaded and runs first.
        Content = BuildContent(model);

        // The timer is not started here; OnLoaded starts it, so the lifetime is counted from load,
        // not from construction.
        _lifetime = new DispatcherTimer { Interval = model.Lifetime };
        _lifetime.Tick += (_, _) => CloseToast();

        Loaded += OnLoaded;
    }

    /// <summary>Fires with the button that was clicked; the toast starts closing first.</summary>
    public event Action<ToastActionId>? ActionInvoked;

    /// <summary>Place the toast in the bottom-right work area corner.</summary>
    public void ShowToast()
    {
        // The work area excludes the taskbar. The window is shown and laid out first because
        // ActualWidth and ActualHeight stay zero until SizeToContent has measured it. It is then
        // placed 16 px in from the right and bottom edges.
        var work = SystemParameters.WorkArea;
        Show();
        UpdateLayout();
        Left = work.Right - ActualWidth - 16;
        Top = work.Bottom - ActualHeight - 16;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The content slides from 12 px below its resting place up to 0 while opacity rises from 0
        // to 1, both over 180 ms; the transform sits on the content root so CloseToast can find it
        // again.
        var slide = new TranslateTransform(0, 12);
        if (Content is FrameworkElement element)
        {
            element.RenderTransform = slide;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        BeginAnimation(Window.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });

        _lifetime.Start();
    }

    private void CloseToast()
    {
        // Stopping the timer first means that a click before the lifetime ends is not followed by
        // a second close from Tick.
        _lifetime.Stop();
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
        // Close runs only when the fade ends, so the 120 ms exit stays visible; the 6 px
        // slide-down runs alongside it when OnLoaded has installed the transform.
        fade.Completed += (_, _) => Close();

        if (Content is FrameworkElement element && element.RenderTransform is TranslateTransform slide)
        {
            slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, 6, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease });
        }
        BeginAnimation(OpacityProperty, fade);
    }

    private static void Identify(UIElement element, string id)
    {
        // Automation ids give each part a stable name for UI automation, such as Toast.Button.{Id}
        // for each action button.
        AutomationProperties.SetAutomationId(element, id);
    }

    private FrameworkElement BuildContent(ToastModel model)
    {
        var accent = Find("BrushAccent", Color.FromRgb(255, 179, 71));
        var success = Find("BrushSuccess", Color.FromRgb(111, 211, 160));
        var danger = Find("BrushDanger", Color.FromRgb(255, 107, 90));
        var surface = Find("BrushBase", Color.FromRgb(10, 11, 12));
        var line = Find("BrushLineSoft", Color.FromRgb(46, 53, 54));
        var text = Find("BrushText", Color.FromRgb(230, 233, 228));
        var textSecondary = Find("BrushTextSecondary", Color.FromRgb(185, 192, 185));
        var textMuted = Find("BrushTextMuted", Color.FromRgb(94, 102, 94));
        var trackBg = Find("BrushTrackBg", Color.FromRgb(30, 35, 36));

        // The status tag takes the toast's identity color, the data is what stays readable.
        var tag = model.Kind switch
        {
            ToastKind.Success => success,
            ToastKind.Error => danger,
            _ => accent,
        };

        var mono = new FontFamily("pack://application:,,,/Assets/Fonts/#JetBrains Mono");

        // Width is held between 300 and 348 px, so SizeToContent widens the window only up to that
        // limit and longer text wraps.
        var panel = new StackPanel { Margin = new Thickness(14, 10, 14, 10), MinWidth = 300, MaxWidth = 348 };

        var titleBlock = new TextBlock
        {
            Text = model.Title,
            FontFamily = mono,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = tag,
        };
        Identify(titleBlock, "Toast.Title");
        panel.Children.Add(titleBlock);

        if (model.Snippet.Length > 0)
        {
            // MaxHeight 54 with a 17.6 px line height allows three lines (3 × 17.6 = 52.8) before
            // the rest is cut with an ellipsis; an empty snippet adds no block.
            var snippet = new TextBlock
            {
                Text = model.Snippet,
                FontFamily = mono,
                FontSize = 11,
                LineHeight = 17.6,
                Foreground = textSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                MaxHeight = 54,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Identify(snippet, "Toast.Snippet");
            panel.Children.Add(snippet);
        }

        if (model.Hint.Length > 0)
        {
            var hint = new TextBlock
            {
                Text = model.Hint,
                FontFamily = new FontFamily("pack://application:,,,/Assets/Fonts/#IBM Plex Sans"),
                FontSize = 11.5,
                Foreground = textMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            };
            Identify(hint, "Toast.Hint");
            panel.Children.Add(hint);
        }

        // ActionRow — character/word counter + action buttons spaced 8px apart.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // The counters appear only when CharCount is positive, so a zero character count hides the
        // word count as well.
        if (model.CharCount > 0)
        {
            var counters = new TextBlock
            {
                Text = $"{model.CharCount} симв. · {model.WordCount} сл.",
                FontFamily = mono,
                FontSize = 10,
                Foreground = textMuted,
            };
            Identify(counters, "Toast.Counters");
            row.Children.Add(counters);
        }
        foreach (var button in model.Buttons)
        {
            var actionButton = new Button
            {
                Content = button.Caption.ToUpperInvariant(),
                FontFamily = mono,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = text,
                Background = Brushes.Transparent,
                BorderBrush = line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            Identify(actionButton, $"Toast.Button.{button.Id}");
            // The id is copied to a local for the closure. The handler starts the close before
            // raising ActionInvoked, so subscribers run while the toast is already fading.
            var id = button.Id;
            actionButton.Click += (_, _) =>
            {
                CloseToast();
                ActionInvoked?.Invoke(id);
            };
            row.Children.Add(actionButton);
        }
        // An empty row is left out, so a toast with no counters and no buttons gets no extra 8 px
        // gap.
        if (row.Children.Count > 0)
        {
            panel.Children.Add(row);
        }

        // Lifetime bar: full width at show time, shrinking to zero over the toast's lifetime.
        var life = new Border
        {
            Height = 2,
            Background = trackBg,
            Margin = new Thickness(0, 10, 0, 0),
            Child = new Border { Background = tag, HorizontalAlignment = HorizontalAlignment.Left },
        };
        Identify(life, "Toast.Lifetime");
        panel.Children.Add(life);

        // Measured once at Loaded: animate the inner bar from its full width down to zero.
        Loaded += (_, _) =>
        {
            if (life.Child is Border bar)
            {
                // The base width is 0 and the animation runs from the track's measured width down
                // to 0 over Lifetime, so the bar ends empty; a 320 px track with a 5 s lifetime
                // shrinks by 64 px per second.
                bar.Width = 0;
                bar.BeginAnimation(WidthProperty,
                    new DoubleAnimation(life.ActualWidth, 0, _model.Lifetime));
            }
        };

        var shell = new Border
        {
            Background = surface,
            BorderBrush = line,
            BorderThickness = new Thickness(1),
        };
        // Left edge rule in the tag colour.
        var edge = new Border { Width = 3, Background = tag, HorizontalAlignment = HorizontalAlignment.Left };
        // The 3 px edge and the panel share the grid's single cell, so the edge is drawn over the
        // panel's 14 px left margin.
        var grid = new Grid();
        grid.Children.Add(edge);
        grid.Children.Add(panel);
        shell.Child = grid;
        return shell;
    }

    private static Brush Find(string key, Color fallback)
    {
        // Application.Current can be null when no application object exists; the fallback is then
        // used, and it is frozen before being returned.
        if (Application.Current?.TryFindResource(key) is Brush brush)
        {
            return brush;
        }
        var frozen = new SolidColorBrush(fallback);
        frozen.Freeze();
        return frozen;
    }
}
