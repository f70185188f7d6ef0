using Doslovno.Core.Diagnostics;

namespace Doslovno.App.Capture;

/// <summary>Выбор способа съёмки экрана.</summary>
public static class ScreenCaptureFactory
{
    /// <summary>Съёмка через GDI: работает без прав и без рамки захвата.</summary>
    public static IScreenCapture Create(IAppLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        var capture = new GdiScreenCapture();
        logger.Info($"Снимок экрана: {capture.Name}.");
        return capture;
    }
}
