/*
 * Code-behind for the main window that passes its work to the MainWindowViewModel in DataContext.
 * When the window opens with no current user it starts a login. Sign-out goes straight to the view
 * model. Switching users shows a modal list of the cached accounts other than the current one,
 * plus an entry for another account. It then fetches the chosen account and reports the result as
 * an authentication message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // The property pattern matches only a view model whose CurrentUser is null, so a window
        // that already has a signed-in user skips login.
        if (DataContext is MainWindowViewModel { CurrentUser: null } viewModel)
        {
            await LoginAsync(viewModel);
        }
    }

    private static Task<AuthenticatedUser?> FetchAndCacheUserAsync(MainWindowViewModel viewModel, string? loginHint = null)
    {
        // The assembly version, or null if it has none, goes to the view model along with the
        // hint.
        var currentVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString();
        return viewModel.FetchAndCacheUserAsync(loginHint, currentVersion);
    }

    private async void OnSignOutButtonClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.SignOutAsync();
        }
    }

    private async void OnSwitchUserButtonClick(object? sender, RoutedEventArgs e)
    {
        await ShowUserSwitcherAsync();
    }

    private async Task ShowUserSwitcherAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var users = viewModel.GetCachedSignInUsers();
        var currentHint = viewModel.CurrentUser?.LoginHint;
        // Case is ignored, so a cached hint that differs from the current one only in case is also
        // left out.
        var options = users
            .Where(candidate => !string.Equals(candidate.LoginHint, currentHint, StringComparison.OrdinalIgnoreCase))
            .Select(candidate => new UserSwitchOption(candidate))
            .ToList();

        // Added last, so this entry always follows the cached accounts.
        options.Add(new UserSwitchOption(AuthenticatedUser.AnotherAccountLoginHint, "Sign in with another account"));

        var switcher = new UserSwitcherWindow(options)
        {
            RemoveUserRequested = user => viewModel.RemoveCachedSignInUserAsync(user.LoginHint)
        };
        var selection = await switcher.ShowDialog<UserSwitchOption?>(this);
        // A null selection means the dialog closed without a choice.
        if (selection is null)
        {
            return;
        }

        // The another-account entry sends a null hint, so no cached account is preselected.
        var selectedHint = AuthenticatedUser.IsAnotherAccountLoginHint(selection.LoginHint)
            ? null
            : selection.LoginHint;
        var user = await FetchAndCacheUserAsync(viewModel, selectedHint);
        if (user is null)
        {
            viewModel.SetAuthenticationMessage($"Unable to sign in with {selection.DisplayName}. Please try again.");
            return;
        }

        // Clears any earlier failure message after a successful sign-in.
        viewModel.SetAuthenticationMessage(string.Empty);
    }

    private async void OnEmbeddedLoginWindowRequested(object? sender, EmbeddedLoginWindowRequestedEventArgs e)
    {
        // The cast requires that the sender of this event is the view model.
        await LoginAsync((MainWindowViewModel)sender!, e.EmbeddedAuthenticationWindow, e.LocalWebServer);
    }
}
