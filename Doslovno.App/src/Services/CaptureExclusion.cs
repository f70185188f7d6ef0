using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Doslovno.Core.Diagnostics;

namespace Doslovno.App.Services;

/// <summary>
/// Исключение окон приложения из захвата экрана — тестовый режим скриншотов.
/// <para>
/// По умолчанию окна исключены из захвата через <c>SetWindowDisplayAffinity</c>: иначе превью
/// результата, текст-заглушки и другие окна попадают в следующий скриншот. Хоткей
/// <c>ToggleCaptureExclusion</c> временно снимает исключение — чтобы скриншоты превью можно было
/// автоматизировать.
/// </para>
/// </summary>
public sealed class CaptureExclusion
{
    /// <summary>
    /// WdaNone clears the affinity, so the window shows up in screenshots again; it is applied
    /// while Suspended is true.
    /// </summary>
    private const uint WdaNone = 0x00000000;
    private const uint WdaExcludeFromCapture = 0x00000011;   // WDA_EXCLUDEFROMCAPTURE

    private readonly IAppLogger _logger;
    /// <summary>
    /// Weak references let closed windows be collected without explicit unregistration; dead
    /// entries are pruned on each Toggle.
    /// </summary>
    private readonly List<WeakReference<Window>> _windows = new();

    public CaptureExclusion(IAppLogger logger)
        => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>True — окна сейчас видны в скриншотах (исключение снято тестовым хоткеем).</summary>
    public bool Suspended { get; private set; }

    /// <summary>Регистрирует окно и сразу применяет к нему текущее состояние исключения.</summary>
    public void Register(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _windows.Add(new WeakReference<Window>(window));
        // A newly registered window gets the current mode at once, so a window opened while
        // suspended stays visible to capture.
        Apply(window, Suspended ? WdaNone : WdaExcludeFromCapture);
    }

    /// <summary>Переключает исключение для всех зарегистрированных окон сразу.</summary>
    public void Toggle()
    {
        Suspended = !Suspended;
        var affinity = Suspended ? WdaNone : WdaExcludeFromCapture;
        // Dead references are dropped before the loop so the list does not grow with every window
        // that was ever registered.
        _windows.RemoveAll(r => !r.TryGetTarget(out _));
        foreach (var weak in _windows)
        {
            if (weak.TryGetTarget(out var window)) Apply(window, affinity);
        }

        _logger.Info(Suspended
            ? "Захват: исключение окон ВРЕМЕННО СНЯТО (тестовый режим скриншотов)."
            : "Захват: исключение окон возвращено.");
    }

    private void Apply(Window window, uint affinity)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Before the native window exists the handle is zero and the call is skipped; such a
        // window is only covered by a later Toggle.
        if (handle == IntPtr.Zero) return; // окно ещё не создано

        if (!SetWindowDisplayAffinity(handle, affinity))
        {
            // A refusal is logged and nothing else happens; the Suspended flag still flips, so it
            // can disagree with what the window actually does.
            _logger.Warning($"SetWindowDisplayAffinity отказал (Win32 {Marshal.GetLastWin32Error()}).");
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
}
