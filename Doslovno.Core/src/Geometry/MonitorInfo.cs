namespace Doslovno.Core.Geometry;



/// <param name="Bounds">Область монитора в пикселях виртуального рабочего стола.</param>
/// <param name="WorkArea">Рабочая область без панелей задач, меню и пристыкованных окон.</param>
/// <param name="Dpi">Масштаб монитора. Рабочий стол может содержать несколько разных масштабов.</param>
public sealed record MonitorInfo(
    int Index,
    PixelRect Bounds,
    PixelRect WorkArea,
    DpiScale Dpi,
    bool IsPrimary,
    string DeviceId = "") {
    /// <summary>
    /// Создаёт монитор, у которого нет сведений о рабочей области отдельно от его области.
    /// </summary>
    public static MonitorInfo Create(int index, PixelRect bounds, DpiScale dpi, bool isPrimary, string deviceId = "") =>
        new(index, bounds, bounds, dpi, isPrimary, deviceId);

    /// <summary>
    /// Right and bottom edges are excluded, so a point on a shared edge belongs to exactly one
    /// adjacent monitor.
    /// </summary>
    public bool Contains(int x, int y) => Bounds.Contains(x, y);

    /// <summary>Площадь пересечения с указанной областью в пикселях; площадь пустого пересечения: 0.</summary>
    public long IntersectionArea(PixelRect rect) {
        // Disjoint areas give Empty, whose Area is 0, so monitors can be ranked by overlap without
        // special cases.
        return Bounds.Intersect(rect).Area;
    }

    /// <summary>Переводит координату из виртуального рабочего стола в координату этого монитора.</summary>
    public (int x, int y) ToMonitorPoint(int virtualX, int virtualY) =>
        (virtualX - Bounds.Left, virtualY - Bounds.Top);

    /// <summary>Переводит координату из этого монитора в виртуальный рабочий стол.</summary>
    public (int x, int y) ToVirtualPoint(int monitorX, int monitorY) =>
        (monitorX + Bounds.Left, monitorY + Bounds.Top);

    /// <summary>Переводит область из виртуального рабочего стола в координаты этого монитора; размер не меняется.</summary>
    public PixelRect ToMonitorRect(PixelRect virtualRect) => virtualRect.Offset(-Bounds.Left, -Bounds.Top);

    /// <summary>Переводит область из этого монитора в виртуальный рабочий стол; размер не меняется.</summary>
    public PixelRect ToVirtualRect(PixelRect monitorRect) => monitorRect.Offset(Bounds.Left, Bounds.Top);

    /// <summary>Ограничивает область границами этого монитора.</summary>
    public PixelRect Clamp(PixelRect rect) => rect.ClampTo(Bounds);

    public override string ToString() => $"#{Index}{(IsPrimary ? "*" : "")} {Bounds} {Dpi}";
}
