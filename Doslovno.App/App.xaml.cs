using System.Windows;
using System.Windows.Interop;
using Doslovno.App.Onboarding;
using Doslovno.App.Services;
using Doslovno.App.Startup;
using Doslovno.App.ViewModels;
using Doslovno.App.Windows;

namespace Doslovno.App;

/// <summary>
/// Точка входа: композиция, замок единственного экземпляра, главное окно, трей и хоткеи,
/// онбординг при первом запуске. Закрывается только явно — пунктом «Выход» в трее
/// или закрытием главного окна, когда сворачивание в трей выключено.
/// </summary>
public partial class App : Application
{
    private AppServices? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var composition = AppComposition.Create(e.Args);
        // A second instance has already signalled the first one to start a capture; it only exits.
        _services = AppServices.CreateOrSignalPrimary(composition, e.Args);
        if (_services is null)
        {
            Shutdown();
            return;
        }

        var services = _services;
        var viewModel = new MainWindowViewModel(composition)
        {
            CaptureRegionAction = services.Controller.BeginCapture,
            RepeatLastAction = () => _ = services.Controller.RepeatLastAsync(),
            PrivateModeChanged = services.SetPrivateMode,
            OpenHistoryAction = services.OpenHistory,
            OpenSettingsAction = () => services.OpenSettings(SettingsSection.General),
        };
        viewModel.Refresh(services.History, services.Pipeline.LastRegion, DateTimeOffset.Now);
        // Completed is raised on the dispatcher, so the window shows each new capture at once.
        services.Controller.Completed += _ =>
            viewModel.Refresh(services.History, services.Pipeline.LastRegion, DateTimeOffset.Now);

        var mainWindow = new MainWindow(viewModel, () => services.CurrentSettings);
        MainWindow = mainWindow;
        // The handle exists from SourceInitialized on, so the DPI of the window's monitor is
        // logged once, during Show.
        mainWindow.SourceInitialized += (_, _) =>
            composition.Logger.Info(DpiProbe.Describe(DpiProbe.ForWindow(new WindowInteropHelper(mainWindow).Handle)));
        mainWindow.Show();
        services.Start(mainWindow);

        if (!services.CurrentSettings.General.OnboardingDone)
        {
            ShowOnboarding(composition, services);
        }
    }

    /// <summary>Окно первого запуска: показывается один раз, флаг сохраняется при его закрытии.</summary>
    private static void ShowOnboarding(AppComposition composition, AppServices services)
    {
        var onboarding = new OnboardingWindow();
        onboarding.Closed += (_, _) =>
        {
            // Later, Escape and "try now" all count as shown, so the window never returns.
            var settings = services.CurrentSettings;
            services.ApplySettings(settings with { General = settings.General with { OnboardingDone = true } });
            composition.Logger.Info($"Онбординг закрыт, «Попробовать сейчас»: {onboarding.TryNowRequested}.");
            if (onboarding.TryNowRequested)
            {
                services.Controller.BeginCapture();
            }
        };
        onboarding.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        base.OnExit(e);
    }
}
