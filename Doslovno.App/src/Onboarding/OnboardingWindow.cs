/*
 * Builds a first-run welcome window in code: a title, the hotkey shown as text, three numbered
 * tips and two buttons. The window only reports the user's choice. TryNowRequested becomes true
 * when the primary button closes it, and stays false for the other button, Escape or any other
 * close, so callers read it after the window has closed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Doslovno.App.Onboarding;

/// <summary>
/// Окно первого запуска: хоткей, краткие подсказки и две кнопки. Кисти берутся из ресурсов
/// приложения, при их отсутствии — из запасных цветов.
/// </summary>
public sealed class OnboardingWindow : Window
{
    /// <summary>Пользователь нажал «Попробовать сейчас».</summary>
    public bool TryNowRequested { get; private set; }

    public OnboardingWindow()
    {
        WindowStyle = WindowStyle.None;
        // Окно собственного стиля не должно перетаскиваться рамкой и иметь нативный
        // title bar — иначе появится серый chrome поверх нашего скруглённого корпуса.
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Centered on screen, fixed at 436 px wide and sized to its content in height, so added
        // text or tips grow the window downward only.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.Height;
        Width = 436;

        // Resources are looked up once here; a missing key falls back to a fixed color, so the
        // window still renders without the app's theme dictionary.
        var accent = Find("BrushAccent", Color.FromRgb(255, 179, 71));
        var surface = Find("BrushSurface", Color.FromRgb(16, 19, 20));
        var chrome = Find("BrushChromeBar", Color.FromRgb(13, 15, 16));
        var line = Find("BrushLine", Color.FromRgb(35, 40, 42));
        var lineStrong = Find("BrushLineStrong", Color.FromRgb(58, 65, 66));
        var text = Find("BrushText", Color.FromRgb(230, 233, 228));
        var textStrong = Find("BrushTextStrong", Color.FromRgb(221, 226, 220));
        var textDim = Find("BrushTextDim", Color.FromRgb(140, 148, 140));
        var baseBrush = Find("BrushBase", Color.FromRgb(10, 11, 12));

        // Both fonts load by family name, after the # sign, from the application's Assets/Fonts
        // folder.
        var mono = new FontFamily("pack://application:,,,/Assets/Fonts/#JetBrains Mono");
        var sans = new FontFamily("pack://application:,,,/Assets/Fonts/#IBM Plex Sans");

        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };

        var title = new TextBlock
        {
            Text = "Дословно готово",
            FontFamily = mono,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = text,
        };
        AutomationProperties.SetAutomationId(title, "Onboarding.Title");
        root.Children.Add(title);

        root.Children.Add(new TextBlock
        {
            Text = "Утилита живёт в трее и всегда под рукой. Главный хоткей:",
            FontFamily = sans,
            FontSize = 11.5,
            Foreground = textDim,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 12),
        });

        // The hotkey is displayed as plain text; this window does not register or listen for it.
        var hotkey = new Border
        {
            Background = chrome,
            BorderBrush = lineStrong,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 10, 16, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = "Ctrl + Shift + T",
                FontFamily = mono,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
            },
        };
        // The automation id goes on the inner TextBlock, not on the surrounding Border, so tests
        // find the text element itself.
        AutomationProperties.SetAutomationId(hotkey.Child, "Onboarding.Hotkey");
        root.Children.Add(hotkey);

        var tips = new[]
        {
            "1 — нажмите хоткей и выделите область с текстом",
            "2 — текст уже в буфере обмена, вставляйте куда нужно",
            "3 — историю и настройки ищите в меню трея",
        };
        var tipsPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 16) };
        foreach (var tip in tips)
        {
            tipsPanel.Children.Add(new TextBlock
            {
                Text = tip,
                FontFamily = mono,
                FontSize = 11.5,
                Foreground = textStrong,
                Margin = new Thickness(0, 3, 0, 3),
            });
        }
        root.Children.Add(tipsPanel);

        // The primary button reverses the usual scheme, with dark base text on the accent fill,
        // while Later uses a transparent fill with an outline.
        var tryNow = new Button
        {
            Content = "ПОПРОБОВАТЬ СЕЙЧАС",
            FontFamily = mono,
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            Foreground = baseBrush,
            Background = accent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 8, 14, 8),
            Cursor = Cursors.Hand,
        };
        AutomationProperties.SetAutomationId(tryNow, "Onboarding.TryNow");
        var later = new Button
        {
            Content = "ПОЗЖЕ",
            FontFamily = mono,
            FontSize = 11.5,
            Foreground = textDim,
            Background = Brushes.Transparent,
            BorderBrush = lineStrong,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand,
        };
        AutomationProperties.SetAutomationId(later, "Onboarding.Later");

        // The flag is set before Close, so it is already true by the time any Closing or Closed
        // handler runs.
        tryNow.Click += (_, _) =>
        {
            TryNowRequested = true;
            Close();
        };
        // Later closes without touching the flag, so it stays false.
        later.Click += (_, _) => Close();

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal };
        buttonRow.Children.Add(tryNow);
        buttonRow.Children.Add(later);
        root.Children.Add(buttonRow);

        var shell = new Border
        {
            Background = surface,
            BorderBrush = line,
            BorderThickness = new Thickness(1),
            Child = root,
        };
        Content = shell;
        // With no title bar, a left press anywhere outside the buttons drags the window; the
        // Pressed check guards DragMove, which throws when the left button is not down.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        // Escape закрывает окно без мыши — для прохождения онбординга с клавиатуры и для автотестов.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }

    /// <summary>
    /// This is the same lookup as in the toast window: a theme brush when the application provides
    /// one, otherwise a frozen solid brush of the fallback color.
    /// </summary>
    private static Brush Find(string key, Color fallback)
    {
        if (Application.Current?
            .TryFindResource(key) is Brush brush)
        {
            return brush;
        }
        var fallbackBrush = new SolidColorBrush(fallback);
        fallbackBrush.Freeze();
        return fallbackBrush;
    }
}
