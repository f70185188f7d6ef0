using System.Windows.Media;

namespace Doslovno.App.Overlay;

/// <summary>
/// Статическая палитра оверлея: исключение из правила «только DynamicResource».
/// Кисти заморожены и не переключаются вместе с темой.
/// </summary>
public static class OverlayPalette
{
    /// <summary>
    /// Frozen brushes are immutable and thread-safe, so these static instances can be shared by
    /// every overlay window.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>Затемнение фона под оверлеем.</summary>
    public static readonly Brush Dim = Freeze(new SolidColorBrush(
        Color.FromArgb(0xC2, 0x04, 0x06, 0x06)));

    /// <summary>Более слабое затемнение в полноэкранном режиме.</summary>
    public static readonly Brush DimFullscreen = Freeze(new SolidColorBrush(
        Color.FromArgb(0x6B, 0x04, 0x06, 0x06)));

    /// <summary>Выделение, ручки и сетка — янтарь #FFB347.</summary>
    public static readonly Brush Accent = Freeze(new SolidColorBrush(
        Color.FromRgb(0xFF, 0xB3, 0x47)));

    /// <summary>Крест — тот же янтарь с 50% альфы.</summary>
    public static readonly Brush Crosshair = Freeze(new SolidColorBrush(
        Color.FromArgb(0x80, 0xFF, 0xB3, 0x47)));

    /// <summary>
    /// The same colour as PanelBackground: near-black text for legibility on the amber fill.
    /// </summary>
    public static readonly Brush TextOnAccent = Freeze(new SolidColorBrush(
        Color.FromRgb(0x0A, 0x0B, 0x0C)));

    public static readonly Brush HintText = Freeze(new SolidColorBrush(
        Color.FromRgb(0x8C, 0x94, 0x8C)));

    /// <summary>Фон и рамка панелей оверлея.</summary>
    public static readonly Brush PanelBackground = Freeze(new SolidColorBrush(
        Color.FromRgb(0x0A, 0x0B, 0x0C)));

    public static readonly Brush PanelBorder = Freeze(new SolidColorBrush(
        Color.FromRgb(0x3A, 0x41, 0x42)));

    /// <summary>Полупрозрачная янтарная заливка подсветки окна.</summary>
    public static readonly Brush WindowPickFill = Freeze(new SolidColorBrush(
        Color.FromArgb(0x20, 0xFF, 0xB3, 0x47)));

    /// <summary>Моноширинный шрифт JetBrains Mono для текста оверлея.</summary>
    public static readonly FontFamily Mono =
        new("pack://application:,,,/Assets/Fonts/#JetBrains Mono");
}
