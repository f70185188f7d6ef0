using System.ComponentModel;
using System.Windows;
using Doslovno.App.ViewModels;
using Doslovno.Core.Settings;

namespace Doslovno.App.Windows;

/// <summary>
/// Главное окно: захват, повтор, последние записи, приватный режим и настройки — всё из
/// <see cref="MainWindowViewModel"/>. Крестик прячет окно в трей, если так задано в настройках,
/// иначе завершает приложение.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Func<AppSettings> _settings;

    /// <param name="viewModel">Модель окна с уже присоединёнными действиями.</param>
    /// <param name="settings">Текущие настройки: их читают при каждом закрытии, после сохранений тоже.</param>
    public MainWindow(MainWindowViewModel viewModel, Func<AppSettings> settings)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        InitializeComponent();
        DataContext = ViewModel;
    }

    public MainWindowViewModel ViewModel { get; }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The window stays alive hidden, so the tray can show it again; during an application
        // shutdown WPF ignores the cancel and the window closes anyway.
        if (!e.Cancel && _settings().General.MinimizeToTrayOnClose)
        {
            e.Cancel = true;
            Hide();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The application shuts down only explicitly, so a real close of the main window ends it.
        Application.Current?.Shutdown();
    }
}
