namespace Doslovno.App.Services;

/// <summary>Действие глобального хоткея: по одному на каждое поле <see cref="Doslovno.Core.Settings.HotkeySettings"/>.</summary>
public enum HotkeyAction
{
    CaptureRegion,
    RepeatLastRegion,
    CaptureFullScreen,
    CaptureWindowUnderCursor,
    OpenHistory,
    TogglePrivateMode,
    ToggleCaptureExclusion,
}
