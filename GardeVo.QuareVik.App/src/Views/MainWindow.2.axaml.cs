/*
 * Wires up a GardeVo sign-in and organisation-import dialog through handlers that share two
 * captured locals: the signed-in account and the chosen selection. Signing in fills the
 * organisation list. Picking an organisation then enables Import, which records both and closes
 * the dialog.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using Border = Avalonia.Controls.Border;
using Button = Avalonia.Controls.Button;
using ComboBox = Avalonia.Controls.ComboBox;
using Grid = Avalonia.Controls.Grid;
using StackPanel = Avalonia.Controls.StackPanel;
using TextBlock = Avalonia.Controls.TextBlock;
using TextBox = Avalonia.Controls.TextBox;
using Thickness = Avalonia.Thickness;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private async Task<GardeVoImportSelection?> RequestGardeVoImportAsync(CancellationToken cancellationToken)
    {
        // Its dialog, controls and layout moved to src/MainWindow.Dialogs.cs, built on the dialog
        // state of MainWindow.4; these handlers are another version's (GardeVoOidcSession,
        // SignedInGardeVoAccount, GardeVoOrganisation.SchemaVersion), which nothing holds.
        SignedInGardeVoAccount? signedIn = null;
        // Stays null unless Import is clicked, so Cancel leaves no selection.
        GardeVoImportSelection? result = null;

        organisationPicker.SelectionChanged += (_, _) =>
        {
            // Import needs both a completed sign-in and an organisation whose SchemaVersion is
            // exactly 2; any other version keeps the button disabled.
            var hasOrganisation = organisationPicker.SelectedItem is GardeVoOrganisation organisation && organisation.SchemaVersion is 2;
            importButton.IsEnabled = signedIn is not null && hasOrganisation;
        };
        signInButton.Click += async (_, _) =>
        {
            // Both buttons are disabled while sign-in runs. Only Sign in comes back in the finally
            // block; Import returns only through a later picker selection change.
            signInButton.IsEnabled = false;
            importButton.IsEnabled = false;
            operationStatus.Text = "Opening the system browser and verifying your GardeVo sign-in…";
            progressBar.IsVisible = true;
            operationStatus.RequestBringIntoView();
            // Awaiting an empty dispatcher call gives the UI thread a turn, so the status text and
            // progress bar can appear before the browser sign-in starts.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { });
            try
            {
                var session = await GardeVoOidcSession.SignInAsync(cancellationToken);
                var displayName = session.DisplayName;
                signedIn = new SignedInGardeVoAccount(session, displayName);
                // Clearing first keeps a repeated sign-in from duplicating organisations.
                organisations.Clear();
                foreach (var organisation in await signedIn.Session.ListOrganisationsAsync(cancellationToken))
                {
                    organisations.Add(organisation);
                }
                organisationPicker.IsEnabled = true;
                accountStatus.Text = $"Signed in as {signedIn.DisplayName}";
                operationStatus.Text = organisations.Count == 0
                    ? "Signed in, but there are no Xero organisations available for this account."
                    : "Choose a Xero organisation, then download and import it.";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                accountStatus.Text = "Sign-in failed";
                operationStatus.Text = ex.Message;
            }
            finally
            {
                progressBar.IsVisible = false;
                signInButton.IsEnabled = true;
            }
        };
        importButton.Click += (_, _) =>
        {
            result = new GardeVoImportSelection(
                signedIn,
                organisationPicker.SelectedItem as GardeVoOrganisation);
            dialog.Close();
        };
        // Closes without touching result, so it stays null.
        cancelButton.Click += (_, _) => dialog.Close();
    }
}
