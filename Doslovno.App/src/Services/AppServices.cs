using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using H.NotifyIcon;
using Microsoft.Win32;
using Doslovno.App.Capture;
using Doslovno.App.Notifications;
using Doslovno.App.Onboarding;
using Doslovno.App.Startup;
using Doslovno.App.ViewModels;
using Doslovno.App.Windows;
using Doslovno.Core.Clipboard;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Geometry;
using Doslovno.Core.History;
using System.IO;
using Doslovno.Core.Notifications;
using System.Windows.Media.Imaging;
using Doslovno.Core.Runtime;
using Doslovno.Core.Settings;
using Application = System.Windows.Application;

namespace Doslovno.App.Services;

/// <summary>
/// Корень сервисов рантайма: экземпляровый замок, история, захват, хоткеи, приватный режим,
/// трей. Создаётся в <c>OnStartup</c>, т.е. до показа любого окна: иначе замок приходил бы
/// поздно, а прочитать запрос второго экземпляра нам нечем.
/// </summary>
public sealed class AppServices : IDisposable
{
    private readonly AppComposition _composition;
    private readonly IAppLogger _logger;
    private readonly SqliteHistoryRepository _historyRepository;
    private readonly SingleInstanceGuard _instanceGuard;
    private readonly ThemeService _theme;
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Doslovno";
    private TaskbarIcon? _tray;
    private PipelineOutcome? _lastOutcome;

    private AppServices(AppComposition composition, SingleInstanceGuard guard, string dataDirectory)
    {
        _composition = composition;
        _logger = composition.Logger;
        _instanceGuard = guard;
        CurrentSettings = composition.Settings;

        // Services need the WPF dispatcher and resources, so construction before the Application
        // object exists throws.
        var app = Application.Current ?? throw new InvalidOperationException("WPF Application не создано.");
        _theme = new ThemeService(app.Resources, app.Dispatcher, _logger);
        _theme.Apply(CurrentSettings.General.Theme);

        Exclusion = new CaptureExclusion(_logger);
        _historyRepository = new SqliteHistoryRepository(Path.Combine(dataDirectory, "history.db"));
        // Private mode starts from the saved default and is then toggled only in memory;
        // SetPrivateMode does not save it.
        History = new HistoryRegistry(_historyRepository) { PrivateMode = composition.Settings.History.PrivateModeByDefault };
        var capture = ScreenCaptureFactory.Create(_logger);
        Pipeline = new RecognitionPipeline(
            _logger,
            capture,
            History,
            () => CurrentSettings);
        Controller = new CaptureController(_logger, capture, Pipeline, Exclusion);
        // The controller reads CurrentSettings through a lambda, so settings applied later take
        // effect without rewiring.
        Controller.UseSettings(() => CurrentSettings);
        Controller.Completed += OnPipelineCompleted;
        Controller.ToastRequested += ShowToast;
        Hotkeys = new HotkeyManager(_logger);
        Hotkeys.Pressed += OnHotkey;
    }

    /// <summary>Точка входа захвата: оверлей, выделение, конфирм.</summary>
    public CaptureController Controller { get; }

    /// <summary>Конвейер распознавания: то, что драйвится из <see cref="Controller"/>.</summary>
    public RecognitionPipeline Pipeline { get; }

    /// <summary>Реестр истории: SQLite + приватный режим, их пара в одном месте.</summary>
    public HistoryRegistry History { get; }


    /// <summary>Исключение захвата (WDA_EXCLUDEFROMCAPTURE): знает, какие окна прятать.</summary>
    public CaptureExclusion Exclusion { get; }

    /// <summary>Глобальные хоткеи: единственное место, где Windows может отказать.</summary>
    public HotkeyManager Hotkeys { get; }

    /// <summary>Актуальные настройки: читает их хоткей «повторить», перед ним настройки могли смениться.</summary>
    public AppSettings CurrentSettings { get; private set; }

    /// <summary>Смена темы из окна (Настройки): тем же сервисом, что запускается на старте.</summary>
    internal ThemeService Theme => _theme;

    /// <summary>
    /// Собирает сервисы после проверки замка. Если копия уже есть — понятный выход: запись в
    /// журнал, сигнал первой копии начать захват и <c>null</c>.
    /// Второй процесс на хоткеи и историю вообще не заходит.
    /// </summary>
    /// <param name="composition">Композиция с журналом и уже загруженными настройками.</param>
    /// <param name="args">Аргументы запуска: по ним выбирается инстанс (и каталог истории).</param>
    public static AppServices? CreateOrSignalPrimary(AppComposition composition, string[] args)
    {
        ArgumentNullException.ThrowIfNull(composition);

        var dataDirectory = ResolveDataDirectory(composition, args);
        // Only a run with --data gets a lock named after its folder; a normal run uses the shared
        // name even when the folder comes from the settings path.
        var identity = IsCustomData(args)
            ? InstanceNames.ForDataDirectory(dataDirectory, "Doslovno")
            : InstanceNames.ForNormalRun("Doslovno");
        var guard = SingleInstanceGuard.TryAcquire(identity);

        // A secondary process signals the primary to start a capture, releases its own guard and
        // returns null before hotkeys or history are touched.
        if (!guard.IsPrimary)
        {
            composition.Logger.Info("Экземпляр уже работает — сигналим ему и выходим.");
            SingleInstanceGuard.TrySignalActivation(identity);
            guard.Dispose();
            return null;
        }

        var services = new AppServices(composition, guard, dataDirectory);
        // The activation callback arrives off the UI thread, so BeginCapture is posted to the
        // dispatcher.
        guard.ListenForActivation(() =>
            Application.Current?.Dispatcher.BeginInvoke(services.Controller.BeginCapture));

        return services;
    }

    /// <summary>Трей + регистрация хоткеев; вызывается из <c>OnStartup</c> после показа главного окна.</summary>
    public void Start(Window mainWindow)
    {
        // Warm-up starts without an await, so startup does not wait for it.
        Pipeline.WarmUpAsync();

        // Hotkeys refused by Windows do not stop startup; they are listed in one toast for the
        // user to rebind.
        var failed = Hotkeys.RegisterAll(CurrentSettings.Hotkeys);
        if (failed.Count > 0)
        {
            var names = string.Join(", ", failed.Select(f => $"{f.Binding}"));
            ShowToast(new ToastModel(
                ToastKind.Info,
                "Часть хоткеев занята",
                string.Empty,
                0, 0,
                $"Заняты: {names}. Назначьте другие сочетания в настройках.",
                Array.Empty<ToastButton>(),
                ToastModel.DefaultLifetime));
        }

        CreateTray(mainWindow);
    }

    /// <summary>Приватный режим: пока включён, распознанное только в буфер, без записи в историю.</summary>
    public void SetPrivateMode(bool enabled)
    {
        History.PrivateMode = enabled;
        _logger.Info($"Приватный режим: {(enabled ? "включён" : "выключен")}.");
    }

    private void OnHotkey(HotkeyAction action)
    {
        switch (action)
        {
            case HotkeyAction.CaptureRegion:
            // Both actions open the same region overlay.
            case HotkeyAction.CaptureWindowUnderCursor:
                Controller.BeginCapture();
                break;

            case HotkeyAction.RepeatLastRegion:
                _ = Controller.RepeatLastAsync();
                break;

            case HotkeyAction.CaptureFullScreen:
                _ = Controller.CaptureFullMonitorAsync();
                break;

            case HotkeyAction.TogglePrivateMode:
                SetPrivateMode(!History.PrivateMode);
                break;

            case HotkeyAction.ToggleCaptureExclusion:
                Exclusion.Toggle();
                break;

            case HotkeyAction.OpenHistory:
                _logger.Info("Хоткей «История» нажат.");
                OpenHistory();
                break;
        }
    }

    private void OnPipelineCompleted(PipelineOutcome outcome)
    {
        // The last outcome is kept for toast buttons such as retry clipboard and open result.
        _lastOutcome = outcome;
        var settings = CurrentSettings;

        // Пустой результат всегда сопровождается тостом, даже если тосты выключены.
        if (!outcome.Recognition.IsEmpty && settings.Copy.AfterRecognition == PostRecognitionAction.ShowResultWindow)
        {
            OpenResult(outcome);
            return;
        }

        // An empty result shows a toast even when toasts are turned off, so the user is never left
        // without feedback.
        if (settings.Copy.ShowToast || outcome.Recognition.IsEmpty)
        {
            ShowToast(outcome.Toast);
        }
    }

    /// <summary>Тост — окно NoActivate: фокус ни в какой момент не уходит.</summary>
    private void ShowToast(ToastModel model)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var toast = new ToastWindow(model);
            toast.ActionInvoked += OnToastAction;
            toast.ShowToast();
        });
    }

    private void OnToastAction(ToastActionId id)
    {
        switch (id)
        {
            case ToastActionId.Retry
                when _lastOutcome is not null && Pipeline.RetryClipboard(_lastOutcome).Succeeded:
                ShowToast(ToastFactory.Copied(_lastOutcome.ProcessedText, CurrentSettings));
                break;
            case ToastActionId.SelectAgain:
                Controller.BeginCapture();
                break;
            case ToastActionId.OpenInWindow when _lastOutcome is not null:
                OpenResult(_lastOutcome);
                break;
            case ToastActionId.History:
                OpenHistory();
                break;
            case ToastActionId.CopyImage when _lastOutcome?.Image is { } image:
                CopyImage(image);
                break;
            case ToastActionId.EnhanceSmallText:
                // The setting is turned on and saved first, so the repeat already reads it.
                ApplySettings(CurrentSettings with
                {
                    Recognition = CurrentSettings.Recognition with { EnhanceSmallText = true },
                });
                _ = Controller.RepeatLastAsync();
                break;
        }
    }

    public void OpenResult(PipelineOutcome outcome)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var window = new ResultWindow(outcome, _logger, CurrentSettings.Recognition.DetectBarcodes);
            // The result window is hidden from capture once it has a handle, as the overlay is.
            window.SourceInitialized += (_, _) => Exclusion.Register(window);
            window.ReRecognizeRequested += rect => _ = ReRecognizeAsync(rect);
            window.Show();
        });
    }

    public void OpenHistory()
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var window = new HistoryWindow(History, _logger);
            window.PrivateModeChanged += SetPrivateMode;
            window.CaptureRequested += () =>
            {
                _logger.Info("История: из пустого состояния запущен захват области.");
                // The history window is closed before capture so it does not end up in the
                // snapshot.
                window.Close();
                Controller.BeginCapture();
            };
            window.Show();
        });
    }

    /// <summary>Окно «Настройки», открытое на заданном разделе.</summary>
    public void OpenSettings(SettingsSection section = SettingsSection.General)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var window = new SettingsWindow(CurrentSettings, ApplySettings, _logger, section, _composition.Version);
            window.Show();
        });
    }

    /// <summary>
    /// Применение изменений из настроек: тема перекладывается в реальном времени, хоткеи
    /// перерегистрируются немедленно (регистрация заодно проверяет, что выбор не занят Windows).
    /// </summary>
    internal void ApplySettings(AppSettings updated)
    {
        // Memory is updated before saving, so a failure in Save still leaves the new settings in
        // use for this run.
        CurrentSettings = updated;
        _composition.SettingsStore.Save(updated);
        _theme.Apply(updated.General.Theme);
        ApplyRunAtStartup(updated.General.RunAtStartup);
        // Hotkey failures here are logged as a count only; no toast is shown.
        var failed = Hotkeys.RegisterAll(updated.Hotkeys);
        _logger.Info($"Настройки сохранены, хоткеи перерегистрированы (отказов {failed.Count}).");
    }

    /// <summary>Автозапуск: значение в разделе Run пользователя ставится или убирается.</summary>
    private void ApplyRunAtStartup(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled && Environment.ProcessPath is { } exe)
            {
                run.SetValue(RunValueName, $"\"{exe}\"");
            }
            else
            {
                run.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            // A refused registry write leaves the setting saved; only the log tells of it.
            _logger.Warning("Автозапуск: запись в реестр не удалась.", ex);
        }
    }

    /// <summary>Картинка последнего распознавания в буфер — кнопка тоста «копировать картинку».</summary>
    private void CopyImage(ClipboardImage image)
    {
        try
        {
            new WpfClipboardWriter().WriteImage(image);
            ShowToast(ToastFactory.Copied("Картинка скопирована", CurrentSettings));
        }
        catch (Exception ex)
        {
            _logger.Error("Копирование картинки не удалось.", ex);
        }
    }

    private async Task ReRecognizeAsync(PixelRect rect)
    {
        try
        {
            var desktop = MonitorEnumerator.Enumerate();
            // A region that lies on no single monitor is read with the primary monitor.
            var monitor = desktop.FindByRect(rect) ?? desktop.Primary;
            var outcome = await Pipeline.RecognizeRegionAsync(rect, monitor, default);
            OpenResult(outcome);
        }
        catch (Exception ex)
        {
            _logger.Error("Перераспознавание фрагмента не удалось.", ex);
        }
    }


    private void CreateTray(Window mainWindow)
    {
        var icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico"));

        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem("Распознать область", Controller.BeginCapture));
        menu.Items.Add(CreateMenuItem("Повторить последнюю", () => _ = Controller.RepeatLastAsync()));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Окно приложения", () => RestoreMainWindow(mainWindow)));
        menu.Items.Add(CreateMenuItem("История", OpenHistory));
        menu.Items.Add(CreateMenuItem("Настройки", () => OpenSettings(SettingsSection.General)));
        menu.Items.Add(CreateMenuItem("О программе", () => OpenSettings(SettingsSection.About)));
        menu.Items.Add(CreateMenuItem("Обучение", () => StartCoachTour(mainWindow)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Выход", () => Application.Current.Shutdown()));

        _tray = new TaskbarIcon
        {
            IconSource = icon,
            ToolTipText = "Дословно — распознавание текста с экрана",
            ContextMenu = menu
        };
        _tray.TrayMouseDoubleClick += (_, _) => RestoreMainWindow(mainWindow);
        // ForceCreate makes the icon appear without the TaskbarIcon being placed in a visual tree.
        _tray.ForceCreate(false);
    }

    private static MenuItem CreateMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private void RestoreMainWindow(Window window)
    {
        // The view model is refreshed before showing, so history and the last region are current
        // when the window appears.
        if (window is MainWindow main && main.ViewModel is { } model)
        {
            model.Refresh(History, Pipeline.LastRegion, DateTimeOffset.Now);
        }

        window.Show();
        window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// Короткий обучающий тур по главному окну: окно восстанавливается, затем по очереди
    /// подсвечиваются захват, история, приватный режим и настройки.
    /// </summary>
    private void StartCoachTour(Window mainWindow)
    {
        _logger.Info("Обучающий тур запрошен из трея.");
        RestoreMainWindow(mainWindow);

        // Elements are looked up lazily per step, so each step finds its control when it is shown.
        FrameworkElement? Element(string name) => mainWindow.FindName(name) as FrameworkElement;

        var steps = new List<Onboarding.CoachStep>
        {
            new(
                "ГЛАВНОЕ",
                "Нажмите здесь или Ctrl+Shift+T — экран замрёт, и вы выделите мышью нужный кусок. Текст окажется в буфере обмена.",
                () => Element("CaptureRegionButton")),
            new(
                "ИСТОРИЯ",
                "Все распознавания сохраняются здесь, с поиском по тексту. Хранится на вашем компьютере и никуда не отправляется.",
                () => Element("HistoryButton")),
            new(
                "ПРИВАТНЫЙ РЕЖИМ",
                "Пока он включён, распознанное не попадает в историю: пароли и переписка остаются только в буфере обмена.",
                () => Element("PrivateModeToggle")),
            new(
                "НАСТРОЙКИ",
                "Сочетания клавиш, что класть в буфер, языки распознавания и срок хранения истории.",
                () => Element("SettingsButton"))
        };

        CoachMarkOverlay.Start(mainWindow, steps).Completed += finishedAll =>
            _logger.Info($"Обучающий тур закрыт, пройден до конца: {finishedAll}.");
    }

    /// <summary>Каталог данных: аргумент <c>--data</c>, иначе папка настроек, иначе профиль пользователя.</summary>
    private static string ResolveDataDirectory(AppComposition composition, string[] args) =>
        AppComposition.ReadDataArgument(args)
        ?? Path.GetDirectoryName(composition.SettingsStore.Path)
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Doslovno");

    /// <summary>
    /// Запуск с отдельной папкой данных не делит замок с основным: так прогон на соседней папке проходит
    /// и при живом обычном экземпляре.
    /// </summary>
    private static bool IsCustomData(string[] args) =>
        args.Any(a => string.Equals(a, "--data", StringComparison.OrdinalIgnoreCase));

    public void Dispose()
    {
        // The tray and hotkeys go first so no new action begins while the pipeline and history
        // database close; the instance guard is released last.
        _tray?.Dispose();
        Hotkeys.Dispose();
        Pipeline.Dispose();
        _historyRepository.Dispose();
        _theme.Dispose();
        _instanceGuard?.Dispose();
    }
}
