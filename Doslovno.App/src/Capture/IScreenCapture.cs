using Doslovno.Core.Geometry;

namespace Doslovno.App.Capture;

/// <summary>Снимок экрана: весь виртуальный рабочий стол или его прямоугольник, в физических пикселях.</summary>
public interface IScreenCapture : IDisposable
{
    /// <summary>Имя способа съёмки — для журнала.</summary>
    string Name { get; }

    /// <summary>Снимок объединения всех мониторов.</summary>
    ScreenFrame CaptureVirtualDesktop();

    /// <summary>Снимок области в координатах виртуального рабочего стола.</summary>
    ScreenFrame CaptureRegion(PixelRect region);
}
