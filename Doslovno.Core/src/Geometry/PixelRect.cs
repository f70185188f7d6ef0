namespace Doslovno.Core.Geometry;


/// <summary>
/// Левая и верхняя границы включаются, правая и нижняя исключаются: так области без общих
/// пикселов не перекрываются и их ширина равна разности координат.
/// </summary>
/// <param name="X">Левый край.</param>
/// <param name="Y">Верхний край.</param>
/// <param name="Width">Ширина. Неположительное значение даёт пустую область.</param>
/// <param name="Height">Высота. Неположительное значение даёт пустую область.</param>
public readonly record struct PixelRect(int X, int Y, int Width, int Height) {
    /// <summary>Пустая область в начале координат.</summary>
    public static readonly PixelRect Empty = new(0, 0, 0, 0);

    public int Left => X;
    public int Top => Y;
    /// <summary>
    /// Right and Bottom are exclusive and can overflow int for extreme X plus Width.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>Площадь как 64-битовое значение: не переполняется.</summary>
    public long Area => (long)Math.Max(0, Width) * Math.Max(0, Height);

    /// <summary>Область без площади: неположительная ширина либо неположительная высота.</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Integer division rounds toward zero: width 5 at X 0 gives CenterX 2.
    /// </summary>
    public int CenterX => X + Width / 2;
    public int CenterY => Y + Height / 2;

    /// <summary>Область по координатам углов: порядок аргументов безразличен.</summary>
    public static PixelRect FromCorners(int x1, int y1, int x2, int y2) {
        var left = Math.Min(x1, x2);
        var top = Math.Min(y1, y2);
        // Example: corners (10,20) and (4,5) give X 4, Y 5, 6×15.
        return new PixelRect(left, top, Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }

    /// <summary>Область по её границам.</summary>
    public static PixelRect FromBounds(int left, int top, int right, int bottom) =>
        new(left, top, right - left, bottom - top);

    /// <summary>
    /// Пересечение областей. Не пересекающиеся области, в том числе касающиеся
    /// друг друга только границей, дают пустую область в начале координат.
    /// </summary>
    public PixelRect Intersect(PixelRect other) {
        var left = Math.Max(Left, other.Left);
        var top = Math.Max(Top, other.Top);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);

        // Touching edges give right == left, an empty result, consistent with exclusive right and
        // bottom.
        if (right <= left || bottom <= top) {
            return Empty;
        }

        return FromBounds(left, top, right, bottom);
    }

    /// <summary>
    /// Непустое пересечение областей — соответствует <see cref="Intersect"/> с непустым результатом.
    /// Пустые области не пересекаются ни с чем.
    /// </summary>
    public bool IntersectsWith(PixelRect other) =>
        !IsEmpty &&
        !other.IsEmpty &&
        Left < other.Right && Right > other.Left &&
        Top < other.Bottom && Bottom > other.Top;

    /// <summary>Наименьшая область, содержащая обе: объединение границ, пустая область — её тождественный элемент.</summary>
    public PixelRect Union(PixelRect other) {
        // Checking emptiness first keeps a zero-size area at the origin from stretching the union
        // to (0,0).
        if (IsEmpty) {
            return other;
        }

        if (other.IsEmpty) {
            return this;
        }

        return FromBounds(
            Math.Min(Left, other.Left),
            Math.Min(Top, other.Top),
            Math.Max(Right, other.Right),
            Math.Max(Bottom, other.Bottom));
    }

    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

    /// <summary>
    /// Расширяет область по краям: отрицательное значение сужает её.
    /// Вырождение области не проверяется.
    /// </summary>
    public PixelRect Inflate(int d) => new(X - d, Y - d, Width + 2 * d, Height + 2 * d);

    /// <summary>Смещает область без изменения её размера; не проверяет, есть ли место на рабочем столе.</summary>
    public PixelRect Offset(int dx, int dy) => this with { X = X + dx, Y = Y + dy };

    /// <summary>
    /// Ограничивает область указанными границами; то же, что <see cref="Intersect"/>.
    /// </summary>
    public PixelRect ClampTo(PixelRect bounds) => Intersect(bounds);

    /// <summary>
    /// Доля общей высоты: пересечение по высоте, делённое на меньшую из двух высот.
    /// 1.0 — одна область полностью помещается по высоте в другую,
    /// 0.0 — области не пересекаются по высоте, в том числе затрагивают друг друга
    /// только границей. Пустая область — 0.0.
    /// </summary>
    public double VerticalOverlapRatio(PixelRect other) {
        if (IsEmpty || other.IsEmpty) {
            return 0;
        }

        // Example: rows 0..10 and 5..25 overlap by 5, divided by the smaller height 10 gives 0.5.
        var overlap = Math.Min(Bottom, other.Bottom) - Math.Max(Top, other.Top);
        if (overlap <= 0) {
            return 0;
        }

        return overlap / (double)Math.Min(Height, other.Height);
    }

    public override string ToString() => $"({X},{Y} {Width}×{Height})";
}
