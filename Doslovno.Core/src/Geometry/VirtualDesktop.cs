namespace Doslovno.Core.Geometry;



/// <summary>
/// Виртуальный рабочий стол: все мониторы в пикселях, их общие границы и основной монитор.
/// </summary>
public sealed class VirtualDesktop {
    /// <summary>Рабочий стол из перечисленных мониторов; хотя бы один обязателен.</summary>
    public VirtualDesktop(IEnumerable<MonitorInfo> monitors) {
        ArgumentNullException.ThrowIfNull(monitors);
        Monitors = monitors.ToList();
        if (Monitors.Count == 0) {
            throw new ArgumentException("Нужен хотя бы один монитор.", nameof(monitors));
        }

        Bounds = Monitors.Aggregate(PixelRect.Empty, (acc, m) => acc.Union(m.Bounds));
        // A list without a flagged primary monitor takes the first one, so Primary is never null.
        Primary = Monitors.FirstOrDefault(m => m.IsPrimary) ?? Monitors[0];
    }

    public IReadOnlyList<MonitorInfo> Monitors { get; }

    /// <summary>Объединение границ всех мониторов.</summary>
    public PixelRect Bounds { get; }

    public MonitorInfo Primary { get; }

    /// <summary>Монитор, которому принадлежит точка; null — точка вне мониторов.</summary>
    public MonitorInfo? FindByPoint(int x, int y) => Monitors.FirstOrDefault(m => m.Contains(x, y));

    /// <summary>
    /// Единственный монитор, на котором лежит область; null, если область задевает несколько
    /// мониторов или ни одного. Часть области может выходить за монитор в пустоту рабочего стола.
    /// </summary>
    public MonitorInfo? FindByRect(PixelRect rect) {
        var touched = Monitors.Where(m => m.IntersectionArea(rect) > 0).Take(2).ToList();
        return touched.Count == 1 ? touched[0] : null;
    }

    public override string ToString() => $"{Monitors.Count} мон., {Bounds}";
}
