/*
 * Main window bound to a MainViewModel, wiring its exit and new-computer events and two message
 * subscriptions that open a historical-session window or a modal computer-detail editor owned by
 * this window.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using GardeVo.QuareVik.App.Messaging;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.ApplicationExitRequested += OnApplicationExitRequested;
        viewModel.OpenNewComputerRequested += OnOpenNewComputerRequested;

        Messenger.Default.Subscribe<ShowHistoricalSessionMessage>(this, async void (message) =>
        {
            var window = new HistoricalSessionsWindow(viewModel, _ => { });
            await window.ShowHistoricalSessionAsync(this, message.Session);
        });

        WeakReferenceMessenger.Default.Register<OpenNewComputerDetailMessage>(this, async void (_, m) =>
        {
            // Messages whose content carries any other DataContext are dropped without opening a
            // window.
            if (m.Value.DataContext is not AddEditAgentViewModel vm)
            {
                return;
            }
            var editWindow = new NewComputerDetailWindow { DataContext = vm };
            // ShowDialog with this window as owner keeps the editor modal until it closes.
            await editWindow.ShowDialog(this);
        });
    }
}
