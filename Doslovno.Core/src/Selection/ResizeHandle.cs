namespace Doslovno.Core.Selection;

/// <summary>
/// Восемь маркеров растяжения рамки плюс центр для перемещения. Имена — сторона рамки,
/// которую маркер двигает, — не сторона мыши: тянуть левый маркер направо сужает рамку.
/// Симметричного режима нет: за мышью следует только одна сторона.
/// </summary>
public enum ResizeHandle
{
    /// <summary>Маркера нет — мышь не рядом с рамкой, это промах мимо выбора.</summary>
    None,
    /// <summary>
    /// The eight resize handles run clockwise from the top-left corner. Each is named after the
    /// frame side or corner it moves.
    /// </summary>
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    /// <summary>Курсор внутри рамки: тащить его значит двигать рамку целиком, а не менять угол.</summary>
    Move,
}
