namespace Doslovno.Core.Geometry;



/// <summary>
/// Monitor scale as DPI relative to 96; default(DpiScale) has Dpi 0, which EffectiveDpi treats as
/// 96.
/// </summary>
public readonly record struct DpiScale {
    
    public const int BaseDpi = 96;

    /// <summary>
    /// Соответствует масштабированию Windows: 96 dpi = 100 %, 120 = 125 %, 144 = 150 %, 192 = 200 %.
    /// </summary>
    public static readonly DpiScale Scale100 = new(BaseDpi);
    public static readonly DpiScale Scale125 = new(120);
    public static readonly DpiScale Scale150 = new(144);
    public static readonly DpiScale Scale200 = new(192);

    /// <summary>
    /// Zero is rejected here, so a Dpi of 0 can only come from default(DpiScale).
    /// </summary>
    public DpiScale(int dpi) {
        if (dpi <= 0) {
            throw new ArgumentOutOfRangeException(nameof(dpi), dpi,
                "DPI монитора должен быть больше нуля.");
        }

        Dpi = dpi;
    }

    
    public int Dpi { get; }

    /// <summary>
    /// Значение, при котором выполняются конвертации. Для незаданного DPI — базовое.
    /// </summary>
    public int EffectiveDpi => Dpi > 0 ? Dpi : BaseDpi;

    /// <summary>Множитель относительно DIP: 1.0, 1.25, 1.5, 2.0 и т.д.</summary>
    public double Factor => EffectiveDpi / (double)BaseDpi;

    /// <summary>Процент масштабирования: 100, 125, 150, 200 и т.д.</summary>
    public int Percent => (int)Math.Round(EffectiveDpi * 100.0 / BaseDpi,
        MidpointRounding.AwayFromZero);

    /// <summary>Масштаб равен 100 %.</summary>
    public bool IsIdentity => EffectiveDpi == BaseDpi;

    /// <summary>
    /// Создаёт масштаб из процентов с округлением до ближайшего целого DPI:
    /// 125 % соответствует 120 dpi, 150 % — 144 dpi, 200 % — 192 dpi.
    /// </summary>
    public static DpiScale FromPercent(int percent) {
        if (percent <= 0) {
            throw new ArgumentOutOfRangeException(nameof(percent), percent,
                "Масштаб в процентах должен быть больше нуля.");
        }

        // Example: 110 % gives 105.6, rounded to 106 dpi; Percent of that reads back as 110.
        return new DpiScale((int)Math.Round(percent * BaseDpi / 100.0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Создаёт масштаб из множителя: 1.25 соответствует 120 dpi, 1.5 — 144 dpi, 2.0 — 192 dpi.
    /// </summary>
    public static DpiScale FromFactor(double factor) {
        if (factor <= 0 || double.IsNaN(factor) || double.IsInfinity(factor)) {
            throw new ArgumentOutOfRangeException(nameof(factor), factor,
                "Множитель масштаба должен быть конечным положительным числом.");
        }

        // Example: factor 1.75 gives 168 dpi exactly; non-grid factors round to the nearest dpi.
        return new DpiScale((int)Math.Round(factor * BaseDpi, MidpointRounding.AwayFromZero));
    }

    /// <summary>Переводит пиксели в DIP: обратная операция <see cref="ToPixels"/>.</summary>
    public double ToDip(int pixels) => pixels / Factor;

    /// <summary>Переводит DIP в пиксели с округлением от нуля.</summary>
    public int ToPixels(double dip) => RoundAwayFromZero(dip * Factor);

    /// <summary>
    /// Переводит область из DIP в пиксели, округляя каждую границу независимо.
    /// </summary>
    public PixelRect ToPixelRect(double left, double top, double right, double bottom) =>
        PixelRect.FromBounds(
            ToPixels(left), ToPixels(top),
            ToPixels(right), ToPixels(bottom));

    /// <summary>Переводит границы области из пикселей в DIP: обратное для <see cref="ToPixelRect"/>.</summary>
    public (double left, double top, double right, double bottom) ToDipBounds(PixelRect rect) =>
        (ToDip(rect.Left), ToDip(rect.Top), ToDip(rect.Right), ToDip(rect.Bottom));

    /// <summary>
    /// Переносит длину из другого DPI-контекста в этот. Округление от нуля:
    /// положительные и отрицательные смещения масштабируются симметрично.
    /// </summary>
    public int ConvertPixels(int pixels, DpiScale from) => RoundAwayFromZero(pixels * Factor / from.Factor);

    private static int RoundAwayFromZero(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    public override string ToString() => $"{Percent}% ({EffectiveDpi} dpi)";
}
