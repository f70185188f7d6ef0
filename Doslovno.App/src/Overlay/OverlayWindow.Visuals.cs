using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Doslovno.Core.Geometry;

namespace Doslovno.App.Overlay;

/// <summary>Отрисовка оверлея: затемнение с «окном» выделения, рамка, ручки, плашка размера, подсказки.</summary>
public sealed partial class OverlayWindow
{
    /// <summary>Как выбирается область: рамкой мышью или подсветкой окна под курсором.</summary>
    private enum SelectionMode
    {
        FreeRegion,
        WindowPick,
    }

    /// <summary>
    /// The window takes its final size from SetWindowPos after SourceInitialized, so the shapes are
    /// laid out again whenever that size arrives or changes.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateVisuals();
    }

    /// <summary>Переводит текущее выделение (или подсвеченное окно) в фигуры на холсте.</summary>
    private void UpdateVisuals()
    {
        // In window-pick mode the highlighted window is the hole; otherwise the free selection is.
        PixelRect? target = _mode == SelectionMode.WindowPick ? _windowPick : _selection?.Rect;
        var surface = ToDip(_frame.Bounds);

        if (target is { IsEmpty: false } selected)
        {
            var hole = ToDip(selected);
            // Even-odd fill leaves the selection itself undimmed.
            _dimPath.Fill = OverlayPalette.Dim;
            _dimPath.Data = new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children = { new RectangleGeometry(surface), new RectangleGeometry(hole) },
            };

            Canvas.SetLeft(_frameRect, hole.X);
            Canvas.SetTop(_frameRect, hole.Y);
            _frameRect.Width = hole.Width;
            _frameRect.Height = hole.Height;
            _frameRect.Fill = _mode == SelectionMode.WindowPick ? OverlayPalette.WindowPickFill : Brushes.Transparent;
            _frameRect.Visibility = Visibility.Visible;

            // The badge shows the size in physical pixels, the size the recognizer will get.
            _badgeText.Text = $"{selected.Width} × {selected.Height}";
            _badge.Visibility = Visibility.Visible;
            _badge.UpdateLayout();
            // Above the top-left corner; inside the frame when there is no room above it.
            var badgeTop = hole.Y - _badge.ActualHeight - 4;
            Canvas.SetLeft(_badge, hole.X);
            Canvas.SetTop(_badge, badgeTop >= 0 ? badgeTop : hole.Y + 4);
        }
        else
        {
            // Nothing selected yet: the whole screen gets the lighter dim so it can still be read.
            _dimPath.Fill = OverlayPalette.DimFullscreen;
            _dimPath.Data = new RectangleGeometry(surface);
            _frameRect.Visibility = Visibility.Collapsed;
            _badge.Visibility = Visibility.Collapsed;
        }

        // Handles belong to a free selection only; a picked window is confirmed as it is.
        var points = _mode == SelectionMode.FreeRegion && _selection is { Rect.IsEmpty: false } frame
            ? HandlePoints(frame)
            : null;
        for (var index = 0; index < _handles.Count; index++)
        {
            var handle = _handles[index];
            if (points is null || index >= points.Count)
            {
                handle.Visibility = Visibility.Collapsed;
                continue;
            }

            var (x, y) = points[index];
            var at = ToDip(new PixelRect(x, y, 0, 0));
            Canvas.SetLeft(handle, at.X - handle.Width / 2);
            Canvas.SetTop(handle, at.Y - handle.Height / 2);
            handle.Visibility = Visibility.Visible;
        }

        PositionHints();
    }
}
