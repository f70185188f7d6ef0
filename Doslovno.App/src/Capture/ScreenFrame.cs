using Doslovno.Core.Geometry;
using Doslovno.Ocr.Imaging;

namespace Doslovno.App.Capture;

/// <summary>Один снимок экрана.</summary>
/// <param name="Pixels">Пиксели снимка; пиксель (0, 0) — левый верхний угол <paramref name="Bounds"/>.</param>
/// <param name="Bounds">Снятая область в координатах виртуального рабочего стола.</param>
/// <param name="Source">Способ съёмки.</param>
/// <param name="Elapsed">Сколько длилась съёмка.</param>
public sealed record ScreenFrame(PixelBuffer Pixels, PixelRect Bounds, string Source, TimeSpan Elapsed)
{
    /// <summary>
    /// Точка рабочего стола в пикселях снимка; null — точка вне снимка.
    /// </summary>
    public (int X, int Y)? ToFramePoint(int x, int y) =>
        Bounds.Contains(x, y) ? (x - Bounds.X, y - Bounds.Y) : null;

    /// <summary>Сводка для журнала: способ, область и время, без пикселей.</summary>
    public override string ToString() => $"{Source}, {Bounds}, {Elapsed.TotalMilliseconds:F0} мс";
}
