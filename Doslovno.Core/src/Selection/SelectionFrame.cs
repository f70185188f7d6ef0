using Doslovno.Core.Geometry;

namespace Doslovno.Core.Selection;

/// <summary>
/// Рамка выделения над виртуальным десктопом. Значение неизменяемо: каждый жест возвращает
/// новый кадр.
///
/// Рамка никогда не выходит за виртуальный десктоп (<see cref="Bounds"/>) и не уходит ниже
/// <see cref="MinSize"/>; растягивание слишком далеко просто упирается в край.
/// </summary>
public readonly record struct SelectionFrame
{
    /// <summary>Минимальная сторона выделения по умолчанию — один пиксель.</summary>
    public const int DefaultMinSize = 1;

    /// <summary>Шаг сдвига выделения стрелкой — один физический пиксель.</summary>
    public const int NudgeStep = 1;

    /// <summary>Шаг сдвига выделения стрелкой с зажатым Shift.</summary>
    public const int NudgeStepLarge = 10;

    /// <summary>Рамка в пиксельных координатах виртуального десктопа, внутри <see cref="Bounds"/>.</summary>
    public PixelRect Rect { get; }

    /// <summary>
    /// Границы, за которые рамка не уходит, — виртуальный десктоп.
    /// </summary>
    public PixelRect Bounds { get; }

    /// <summary>
    /// Минимальная сторона рамки; при создании зажата в размер виртуального десктопа.
    /// </summary>
    public int MinSize { get; }

    /// <summary>Маркер ресайза, которым тянется рамка сейчас; <see cref="ResizeHandle.None"/> — жеста нет.</summary>
    public ResizeHandle ActiveHandle { get; }

    /// <summary>
    /// Width and Height are read straight from Rect. They are never below MinSize for frames built
    /// by Create, Begin or ResizeTo, unless the bounds axis itself is shorter.
    /// </summary>
    public int Width => Rect.Width;

    public int Height => Rect.Height;

    /// <summary>
    /// Only the factories and gesture methods call this. They guarantee that Rect has already been
    /// fitted to Bounds and MinSize has already been normalised.
    /// </summary>
    private SelectionFrame(PixelRect rect, PixelRect bounds, int minSize, ResizeHandle activeHandle)
    {
        Rect = rect;
        Bounds = bounds;
        MinSize = minSize;
        ActiveHandle = activeHandle;
    }

    /// <summary>
    /// Шаг сдвига рамки стрелкой: <see cref="NudgeStepLarge"/> с Shift, иначе <see cref="NudgeStep"/>.
    /// </summary>
    public static int StepFor(bool shift) => shift ? NudgeStepLarge : NudgeStep;

    /// <summary>
    /// Рамка из заданного прямоугольника, обрезанного по <paramref name="bounds"/> и растянутого
    /// до минимума. <paramref name="rect"/> может быть задан от любого из углов.
    /// </summary>
    public static SelectionFrame Create(
        PixelRect bounds,
        PixelRect rect,
        int minSize = DefaultMinSize)
    {
        // An empty desktop leaves no room for any frame, and NormalizeMinSize and Fit assume a
        // non-empty range.
        if (bounds.IsEmpty)
        {
            throw new ArgumentException("Границы виртуального десктопа не могут быть пустыми.", nameof(bounds));
        }

        // The minimum is normalised before Fit, so Expand never asks for more room than the
        // desktop has.
        var min = NormalizeMinSize(minSize, bounds);
        return new SelectionFrame(Fit(rect, bounds, min), bounds, min, ResizeHandle.None);
    }

    /// <summary>
    /// Рамка, возникающая из курсора: начальная точка в указанных координатах виртуального
    /// десктопа, размер — минимальный квадрат, растягиваемый дальше за <see cref="ResizeHandle.BottomRight"/>.
    /// </summary>
    public static SelectionFrame Begin(
        PixelRect bounds,
        int x,
        int y,
        int minSize = DefaultMinSize)
    {
        if (bounds.IsEmpty)
        {
            throw new ArgumentException("Границы виртуального десктопа не могут быть пустыми.", nameof(bounds));
        }

        var min = NormalizeMinSize(minSize, bounds);
        // Clamping the seed keeps a click outside the desktop attached to the nearest edge point.
        var seedX = Math.Clamp(x, bounds.Left, bounds.Right);
        var seedY = Math.Clamp(y, bounds.Top, bounds.Bottom);
        // The seed is a zero-size rect at the click point. The resize that follows gives it the
        // minimum size.
        var seed = new SelectionFrame(new PixelRect(seedX, seedY, 0, 0), bounds, min, ResizeHandle.BottomRight);
        // Both edges start at the seed, so the equal-to-anchor rule places the moving edge on the
        // high side and the frame grows right and down by MinSize. At the right or bottom edge of
        // the desktop there is no room there, so it grows left or up instead and the returned
        // handle is flipped, e.g. to BottomLeft.
        return seed.ResizeTo(ResizeHandle.BottomRight, seedX, seedY);
    }

    /// <summary>
    /// Тащит маркер, под которым сейчас идет жест (<see cref="ActiveHandle"/>), в указанную
    /// точку. Когда жеста нет, рамка не двигается.
    /// </summary>
    public SelectionFrame DragTo(int x, int y)
    {
        // Move and None are not resize handles. Dragging whole frames goes through MoveBy, so here
        // they return this frame unchanged.
        return ActiveHandle.IsResize() ? ResizeTo(ActiveHandle, x, y) : this;
    }

    /// <summary>
    /// Ресайз: указанный маркер движется в точку (<paramref name="x"/>, <paramref name="y"/>),
    /// противоположные стороны стоят, размер не опускается ниже <see cref="MinSize"/>, рамка
    /// остается в <see cref="Bounds"/>. Маркер, протащенный через противоположную сторону,
    /// отражается, и возвращенный кадр несет уже зеркальный маркер. Стороны, которые маркер не
    /// двигает, не трогаются.
    /// </summary>
    public SelectionFrame ResizeTo(ResizeHandle handle, int x, int y)
    {
        if (!handle.IsResize())
        {
            throw new ArgumentOutOfRangeException(
                nameof(handle),
                handle,
                "Ресайз возможен только за один из восьми маркеров; перемещение целиком — MoveBy.");
        }

        // The rect's edges are copied out so that only the axes the handle moves are rewritten. A
        // side handle leaves the other axis exactly as it was.
        var left = Rect.Left;
        var top = Rect.Top;
        var right = Rect.Right;
        var bottom = Rect.Bottom;
        var active = handle;

        if (handle.MovesLeftEdge() || handle.MovesRightEdge())
        {
            var movesRight = handle.MovesRightEdge();
            // The anchor is the edge opposite the moving one: left when the right edge moves,
            // right when the left edge moves.
            var (lo, hi, flipped) = ResolveAxis(
                movesRight ? left : right, x, anchorIsLow: movesRight, MinSize, Bounds.Left, Bounds.Right);
            left = lo;
            right = hi;
            // When the moving edge has crossed the anchor, the handle is mirrored, so later DragTo
            // calls keep moving the edge that is now on the other side.
            if (flipped)
            {
                active = active.FlipHorizontally();
            }
        }

        if (handle.MovesTopEdge() || handle.MovesBottomEdge())
        {
            var movesBottom = handle.MovesBottomEdge();
            // The vertical axis is resolved the same way and independently. A corner can therefore
            // flip on one axis, on both, or on neither within a single call.
            var (lo, hi, flipped) = ResolveAxis(
                movesBottom ? top : bottom, y, anchorIsLow: movesBottom, MinSize, Bounds.Top, Bounds.Bottom);
            top = lo;
            bottom = hi;
            if (flipped)
            {
                active = active.FlipVertically();
            }
        }

        // FromBounds receives the edges already ordered lo to hi by ResolveAxis, so the rect never
        // has a negative size.
        return new SelectionFrame(PixelRect.FromBounds(left, top, right, bottom), Bounds, MinSize, active);
    }

    /// <summary>
    /// Вся рамка сдвигается на заданную величину, размер не меняется.
    /// Вышедшая за край рамка сдвигается обратно внутрь экрана целиком, размер не трогается.
    /// </summary>
    public SelectionFrame MoveBy(int dx, int dy)
    {
        // The shift applies to the whole rect after the offset, so a nudge into a screen edge
        // stops flush against it and the size never changes.
        return new SelectionFrame(ShiftInto(Rect.Offset(dx, dy), Bounds), Bounds, MinSize, ActiveHandle);
    }

    /// <summary>Переносит левый верхний угол рамки в указанную точку, размер не меняется.</summary>
    public SelectionFrame MoveTo(int x, int y) => MoveBy(x - Rect.X, y - Rect.Y);

    /// <summary>
    /// Сдвиг рамки на шаг <see cref="NudgeStep"/> (обычный) или <see cref="NudgeStepLarge"/>
    /// (с Shift) в направлении <paramref name="dirX"/>/<paramref name="dirY"/> (каждая ось —
    /// знак, обычно единица).
    /// </summary>
    public SelectionFrame Nudge(int dirX, int dirY, bool shift = false)
    {
        var step = StepFor(shift);
        // Only the sign of each direction is used, so a direction of 5 still moves by one step. A
        // direction of 0 leaves that axis in place.
        return MoveBy(Math.Sign(dirX) * step, Math.Sign(dirY) * step);
    }

    /// <summary>Тот же кадр с другим маркером жеста.</summary>
    public SelectionFrame WithActiveHandle(ResizeHandle handle) =>
        new(Rect, Bounds, MinSize, handle);

    /// <summary>Отпускание кнопки мыши: маркера жеста больше нет.</summary>
    public SelectionFrame Release() => WithActiveHandle(ResizeHandle.None);

    /// <summary>
    /// Точка маркера: угол рамки или середина стороны.
    /// </summary>
    public (int X, int Y) PointOf(ResizeHandle handle)
    {
        if (!handle.IsResize())
        {
            throw new ArgumentOutOfRangeException(
                nameof(handle),
                handle,
                "Точка есть только у восьми маркеров рамки.");
        }

        // A handle that moves neither left nor right, i.e. Top or Bottom, sits at the horizontal
        // centre.
        var x = handle.MovesLeftEdge() ? Rect.Left : handle.MovesRightEdge() ? Rect.Right : Rect.CenterX;
        var y = handle.MovesTopEdge() ? Rect.Top : handle.MovesBottomEdge() ? Rect.Bottom : Rect.CenterY;
        return (x, y);
    }

    /// <summary>
    /// Что под мышью: маркер, если мышь не дальше <paramref name="radius"/> от его точки по
    /// каждой оси; <see cref="ResizeHandle.Move"/>, когда мышь внутри рамки, иначе
    /// <see cref="ResizeHandle.None"/>.
    /// </summary>
    public ResizeHandle HitTest(int x, int y, int radius)
    {
        // Угловые маркеры первыми: угловая точка попала бы сразу и в пару
        // боковых, и порядок обязан быть детерминированным — первый возврат выигрывает.
        foreach (var handle in ResizeHandleExtensions.All)
        {
            // The radius is checked per axis, so the hit zone is a square of side 2·radius+1
            // around the handle point. With radius 4 the zone is 9×9 pixels.
            if (!handle.IsCorner() || !IsNear(handle, x, y, radius))
            {
                continue;
            }

            return handle;
        }

        foreach (var handle in ResizeHandleExtensions.All)
        {
            if (!handle.IsSide() || !IsNear(handle, x, y, radius))
            {
                continue;
            }

            return handle;
        }

        // Containment is tested only after all handles, so a point near an edge resolves to that
        // edge's handle rather than to Move.
        if (!Rect.Contains(x, y))
        {
            return ResizeHandle.None;
        }

        return ResizeHandle.Move;
    }

    public override string ToString() => $"рамка {Rect} в {Bounds}, маркер {ActiveHandle}";

    private bool IsNear(ResizeHandle handle, int x, int y, int radius)
    {
        var (px, py) = PointOf(handle);
        return Math.Abs(x - px) <= radius && Math.Abs(y - py) <= radius;
    }

    /// <summary>
    /// Одна ось жеста: опора (<paramref name="anchor"/>) стоит, движимый край
    /// (<paramref name="moving"/>) идет за курсором, размер не опускается ниже
    /// <paramref name="min"/>, оба края остаются в пределах границ. <c>Flipped</c> —
    /// край перешел на другую сторону опоры и маркер нужно отразить.
    /// </summary>
    private static (int Lo, int Hi, bool Flipped) ResolveAxis(
        int anchor,
        int moving,
        bool anchorIsLow,
        int min,
        int boundsLo,
        int boundsHi)
    {
        // The anchor is clamped too, because an existing edge could lie outside new bounds. Both
        // ends must be inside before the comparisons.
        anchor = Math.Clamp(anchor, boundsLo, boundsHi);
        moving = Math.Clamp(moving, boundsLo, boundsHi);

        // Выше ли опоры движимый край; совпадение с опорой считается прежней стороной.
        var movingIsAbove = anchorIsLow ? moving >= anchor : moving > anchor;

        if (movingIsAbove)
        {
            // Example: anchor 100, min 10, cursor at 103. The edge is pushed to 110, so the frame
            // never narrows below the minimum.
            moving = Math.Max(moving, anchor + min);
            if (moving > boundsHi)
            {
                // Выше опоры места под минимум нет — край уходит ниже нее.
                movingIsAbove = false;
                // Example: bounds 0..105, anchor 100, min 10. 110 does not fit, so the edge goes
                // to 90 and the frame stays 10 wide on the other side.
                moving = anchor - min;
            }
        }
        else
        {
            // This mirrors the branch above for an edge below the anchor. If it falls below
            // boundsLo, the edge goes to anchor+min instead.
            moving = Math.Min(moving, anchor - min);
            if (moving < boundsLo)
            {
                movingIsAbove = true;
                moving = anchor + min;
            }
        }

        // This is reached only when the axis is shorter than twice the minimum around the anchor.
        if (moving < boundsLo || moving > boundsHi)
        {
            // Минимум не помещается ни с одной стороны опоры: занимаем всю ось.
            return (boundsLo, boundsHi, false);
        }

        // The returned flag means "ended on the other side from where it started", so the side
        // the edge ended on is compared with anchorIsLow.
        return (Math.Min(anchor, moving), Math.Max(anchor, moving), movingIsAbove != anchorIsLow);
    }

    /// <summary>Сдвигает кадр обратно внутрь экрана вдоль осей, размер не трогает.</summary>
    private static PixelRect ShiftInto(PixelRect rect, PixelRect bounds)
    {
        var x = rect.X;
        var y = rect.Y;

        // The frame is pulled back left/up by its overhang. A frame wider than the bounds ends
        // with its left/top on the bounds edge and its far side past the right/bottom.
        if (rect.Right > bounds.Right)
        {
            x -= rect.Right - bounds.Right;
        }

        if (rect.Bottom > bounds.Bottom)
        {
            y -= rect.Bottom - bounds.Bottom;
        }

        return new PixelRect(Math.Max(x, bounds.Left), Math.Max(y, bounds.Top), rect.Width, rect.Height);
    }

    /// <summary>
    /// Приводит кадр к экрану и минимуму: каждая ось обрезается по границам и растягивается
    /// до минимума.
    /// </summary>
    private static PixelRect Fit(PixelRect rect, PixelRect bounds, int min)
    {
        // Min/Max accept a rect given from any corner. Each edge is then clamped into the bounds
        // independently.
        var left = Math.Clamp(Math.Min(rect.Left, rect.Right), bounds.Left, bounds.Right);
        var right = Math.Clamp(Math.Max(rect.Left, rect.Right), bounds.Left, bounds.Right);
        var top = Math.Clamp(Math.Min(rect.Top, rect.Bottom), bounds.Top, bounds.Bottom);
        var bottom = Math.Clamp(Math.Max(rect.Top, rect.Bottom), bounds.Top, bounds.Bottom);

        (left, right) = Expand(left, right, min, bounds.Left, bounds.Right);
        (top, bottom) = Expand(top, bottom, min, bounds.Top, bounds.Bottom);
        return PixelRect.FromBounds(left, top, right, bottom);
    }

    /// <summary>Растягивает диапазон вверх до минимума; упершись в верхнюю границу, сдвигает его вниз.</summary>
    private static (int Lo, int Hi) Expand(int lo, int hi, int min, int boundsLo, int boundsHi)
    {
        if (hi - lo >= min)
        {
            return (lo, hi);
        }

        // The range grows upward first. Example: lo 1915, min 10, boundsHi 1920. hi would be 1925,
        // so it is pinned at 1920 and lo moves down to 1910.
        hi = lo + min;
        if (hi > boundsHi)
        {
            hi = boundsHi;
            lo = Math.Max(boundsLo, hi - min);
        }

        return (lo, hi);
    }

    /// <summary>Минимум рамки не уходит за виртуальный десктоп и не опускается ниже одной точки.</summary>
    private static int NormalizeMinSize(int minSize, PixelRect bounds) =>
        Math.Clamp(minSize, 1, Math.Max(1, Math.Min(bounds.Width, bounds.Height)));
}
