using System.Windows;
using Doslovno.App.Services;
using Doslovno.App.ViewModels;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.History;

namespace Doslovno.App.Windows;

/// <summary>
/// Окно истории распознаваний. Всё состояние — в <see cref="HistoryWindowViewModel"/>; окно
/// передаёт наружу переключение приватного режима и просьбу о захвате из пустого состояния.
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>Пользователь переключил приватный режим; аргумент — новое состояние.</summary>
    public event Action<bool>? PrivateModeChanged;

    /// <summary>Пользователь нажал «Распознать область» в пустой истории.</summary>
    public event Action? CaptureRequested;

    public HistoryWindow(HistoryRegistry registry, IAppLogger logger)
    {
        InitializeComponent();

        ViewModel = new HistoryWindowViewModel(registry, new WpfClipboardWriter(), logger);
        ViewModel.PrivateModeChanged += enabled => PrivateModeChanged?.Invoke(enabled);
        ViewModel.CaptureRequested += () => CaptureRequested?.Invoke();
        DataContext = ViewModel;

        // Entries recognised while the window stays open appear when it is focused again.
        Activated += (_, _) => ViewModel.Reload();
    }

    public HistoryWindowViewModel ViewModel { get; }
}
