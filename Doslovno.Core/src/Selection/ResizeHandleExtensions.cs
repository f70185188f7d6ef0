namespace Doslovno.Core.Selection;

/// <summary>
/// Вся геометрия восьми маркеров в одном месте. Взаимные отражения (<see cref="FlipHorizontally"/>,
/// <see cref="FlipVertically"/>) нужны, когда маркер протаскивают через противоположную сторону
/// рамки: после перехода он становится зеркальным. См. <see cref="SelectionFrame.ResizeTo"/>.
/// </summary>
public static class ResizeHandleExtensions
{
    /// <summary>
    /// This array is the iteration order for hit testing, so HitTest's tie-breaking among equally
    /// near handles follows it. It excludes None and Move.
    /// </summary>
    private static readonly ResizeHandle[] AllHandles =
    [
        ResizeHandle.TopLeft, ResizeHandle.Top, ResizeHandle.TopRight, ResizeHandle.Right,
        ResizeHandle.BottomRight, ResizeHandle.Bottom, ResizeHandle.BottomLeft, ResizeHandle.Left,
    ];

    /// <summary>Все восемь маркеров (без центра и «пустоты»), для перебора при поиске ближайшего к мыши.</summary>
    public static IReadOnlyList<ResizeHandle> All => AllHandles;

    /// <summary>Двигает ли маркер левую сторону рамки.</summary>
    public static bool MovesLeftEdge(this ResizeHandle handle) =>
        handle is ResizeHandle.TopLeft or ResizeHandle.BottomLeft or ResizeHandle.Left;

    /// <summary>
    /// These four predicates are the single source for which edges a handle drags. ResizeTo and
    /// PointOf both derive geometry from them, so a corner answers true to two of them.
    /// </summary>
    public static bool MovesRightEdge(this ResizeHandle handle) =>
        handle is ResizeHandle.TopRight or ResizeHandle.BottomRight or ResizeHandle.Right;

    /// <summary>
    /// Top, TopLeft and TopRight move the top edge. Bottom handles never do.
    /// </summary>
    public static bool MovesTopEdge(this ResizeHandle handle) =>
        handle is ResizeHandle.TopLeft or ResizeHandle.Top or ResizeHandle.TopRight;

    /// <summary>
    /// Bottom handles move the bottom edge. Together with MovesTopEdge this decides whether
    /// ResizeTo touches the vertical axis at all.
    /// </summary>
    public static bool MovesBottomEdge(this ResizeHandle handle) =>
        handle is ResizeHandle.BottomLeft or ResizeHandle.Bottom or ResizeHandle.BottomRight;

    /// <summary>Угловой ли это маркер.</summary>
    public static bool IsCorner(this ResizeHandle handle) =>
        handle is ResizeHandle.TopLeft or ResizeHandle.TopRight or ResizeHandle.BottomRight or ResizeHandle.BottomLeft;

    /// <summary>Боковой ли это маркер — двигает одну сторону рамки.</summary>
    public static bool IsSide(this ResizeHandle handle) =>
        handle is ResizeHandle.Top or ResizeHandle.Right or ResizeHandle.Bottom or ResizeHandle.Left;

    /// <summary>Любой ли это ресайз-маркер, а не центр перемещения и не «пустота».</summary>
    public static bool IsResize(this ResizeHandle handle) => handle.IsCorner() || handle.IsSide();

    /// <summary>
    /// Зеркально по горизонтали: после пересечения правой стороны левый маркер становится
    /// правым — <c>BottomLeft</c> → <c>BottomRight</c>, <c>Left</c> → <c>Right</c>, и так же с
    /// верхом и низом. Угловой остается угловым, боковой — боковым.
    /// </summary>
    public static ResizeHandle FlipHorizontally(this ResizeHandle handle) => handle switch
    {
        ResizeHandle.TopLeft => ResizeHandle.TopRight,
        ResizeHandle.TopRight => ResizeHandle.TopLeft,
        ResizeHandle.BottomLeft => ResizeHandle.BottomRight,
        ResizeHandle.BottomRight => ResizeHandle.BottomLeft,
        ResizeHandle.Left => ResizeHandle.Right,
        ResizeHandle.Right => ResizeHandle.Left,
        _ => handle,
    };

    /// <summary>Зеркально по вертикали.</summary>
    public static ResizeHandle FlipVertically(this ResizeHandle handle) => handle switch
    {
        ResizeHandle.TopLeft => ResizeHandle.BottomLeft,
        ResizeHandle.BottomLeft => ResizeHandle.TopLeft,
        ResizeHandle.TopRight => ResizeHandle.BottomRight,
        ResizeHandle.BottomRight => ResizeHandle.TopRight,
        ResizeHandle.Top => ResizeHandle.Bottom,
        ResizeHandle.Bottom => ResizeHandle.Top,
        _ => handle,
    };

    /// <summary>Противоположный маркер — опора, от которой растет рамка под этот маркер.</summary>
    public static ResizeHandle Opposite(this ResizeHandle handle) =>
        handle.FlipHorizontally().FlipVertically();
}
