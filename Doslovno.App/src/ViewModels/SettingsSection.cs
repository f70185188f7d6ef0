/*
 * Names the settings window sections; the main window opens General.
 */
namespace Doslovno.App.ViewModels;

/// <summary>Раздел окна «Настройки».</summary>
public enum SettingsSection
{
    General,
    Hotkeys,
    Recognition,
    Copy,
    History,
    About,
}
