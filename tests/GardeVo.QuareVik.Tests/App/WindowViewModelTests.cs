/*
 * Exercises the main window's view model from start to finish over a temporary app data folder and
 * a temporary folder of three CSV extracts that the constructor writes. The constructor points
 * GARDEVO_QUAREVIK_APPDATA at the temporary folder, so the view model's app data goes there, and
 * Dispose puts back the previous value and deletes both folders. Each test swaps the desktop
 * delegates (folder picker, save destination, reveal, rename and delete prompts) for lambdas. It
 * then runs commands in the order a user would: open a folder first, then reports, exports or
 * metadata. A second view model built in the same test sees the recent list the first one
 * recorded, which is how reopening is checked.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.App.Views.Features;
using GardeVo.QuareVik.Tests.Data;

namespace GardeVo.QuareVik.Tests.App;

/// <summary>
/// Drives the window's own view model the way MainWindow.axaml does: its commands, with the
/// desktop delegates replaced by the test.
/// </summary>
[Collection(nameof(ServerStubTests))]
public sealed class WindowViewModelTests : IDisposable
{
    /// <summary>
    /// This is read in a field initializer, which runs before the constructor body overwrites the
    /// variable, so Dispose can put back the value seen before this test; a null here removes the
    /// variable again.
    /// </summary>
    private readonly string? _previousAppData = Environment.GetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own pair of temporary
    /// folders and never sees another test's files.
    /// </summary>
    private readonly string _appData = Directory.CreateTempSubdirectory("quarevik-window-").FullName;
    private readonly string _csvFolder = Directory.CreateTempSubdirectory("quarevik-csv-").FullName;

    public WindowViewModelTests()
    {
        Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _appData);
        // There are five accounts, one per class, so each report section gets at most one account:
        // 090 is the only asset, 800 the only liability, 970 the only equity, 200 the only revenue
        // and 400 the only expense.
        File.WriteAllText(Path.Combine(_csvFolder, "Accounts.csv"), """
            Code,Name,Type,Class
            090,Business Bank,BANK,ASSET
            200,Sales,REVENUE,REVENUE
            400,Office Expenses,EXPENSE,EXPENSE
            800,Bank Loan,TERMLIAB,LIABILITY
            970,Owner Funds,EQUITY,EQUITY
            """);
        // Each journal has a debit and an equal credit: capital 1000, sale 500, stationery 200 and
        // loan 300. The bank nets to 1000 + 500 - 200 + 300 = 1600, the figure the balance sheet
        // checks expect.
        File.WriteAllText(Path.Combine(_csvFolder, "JournalLines.csv"), """
            JournalNumber,JournalDate,AccountCode,NetAmount,Description
            1,2024-01-10,090,1000.00,Capital
            1,2024-01-10,970,-1000.00,Capital
            2,2024-02-01,090,500.00,Sale
            2,2024-02-01,200,-500.00,Sale
            3,2024-02-15,400,200.00,Stationery
            3,2024-02-15,090,-200.00,Stationery
            4,2024-03-01,090,300.00,Loan
            4,2024-03-01,800,-300.00,Loan
            """);
        // A single paid invoice; in these tests it only adds an Invoices section with one row to
        // the mapping summary.
        File.WriteAllText(Path.Combine(_csvFolder, "Invoices.csv"), """
            InvoiceID,InvoiceNumber,Type,Contact,Date,DueDate,Status,Total,AmountDue
            inv-1,INV-001,ACCREC,Acme Ltd,2024-02-01,2024-03-01,PAID,500.00,0.00
            """);
    }

    public void Dispose()
    {
        // Restores the value captured before the constructor ran; if it was null, the variable is
        // removed.
        Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _previousAppData);
        Directory.Delete(_appData, true);
        Directory.Delete(_csvFolder, true);
    }

    /// <summary>
    /// Every open goes through PickAttachmentFolderAsync, so this picker decides which folder
    /// OpenDashboardCommand reads; tests that need another folder swap the delegate afterwards.
    /// </summary>
    private MainWindowViewModel NewWindowViewModel() => new()
    {
        PickAttachmentFolderAsync = _ => Task.FromResult<string?>(_csvFolder)
    };

    private string CreateSecondFolder()
    {
        // The copy sits inside the first folder so the recursive delete in Dispose removes it too.
        // GetFiles without a search option looks only at the top level, so just the three CSV
        // files are copied; a second call would throw because File.Copy does not overwrite.
        var secondFolder = Path.Combine(_csvFolder, "Second Extract");
        Directory.CreateDirectory(secondFolder);
        foreach (var file in Directory.GetFiles(_csvFolder, "*.csv"))
        {
            File.Copy(file, Path.Combine(secondFolder, Path.GetFileName(file)));
        }

        return secondFolder;
    }

    [AvaloniaFact]
    public async Task OpenDashboardBuildsAWorkspaceFromTheFolderCsvFiles()
    {
        var viewModel = NewWindowViewModel();
        // Nothing is loaded before the first open.
        Assert.False(viewModel.HasDashboardData);

        await viewModel.OpenDashboardCommand!.ExecuteAsync(null);

        Assert.True(viewModel.HasDashboardData);
        Assert.Equal(Path.GetFileName(_csvFolder), viewModel.WorkspaceName);
        // The sections appear in alphabetical order with row counts, not in the order the files
        // were written; JournalLines counts its eight lines, not its four journals.
        Assert.Equal("3 sections mapped: Accounts (5), Invoices (1), JournalLines (8).", viewModel.MappingSummary);
        Assert.StartsWith("Review the figures", viewModel.ReviewHint);
        // Opening a folder also records it in the recent list, and its database file is already on
        // disk.
        var recent = Assert.Single(viewModel.RecentWorkspaces);
        Assert.True(File.Exists(recent.DatabasePath));
        Assert.True(viewModel.IsDashboardSurfaceVisible);
    }

    [AvaloniaFact]
    public async Task EachReportButtonShowsItsReportWithTheFigures()
    {
        var viewModel = NewWindowViewModel();
        await viewModel.OpenDashboardCommand!.ExecuteAsync(null);

        // Each report command turns its own surface on and the other two off, while the dashboard
        // surface stays visible under them.
        viewModel.ShowBalanceSheetReportCommand!.Execute(null);
        Assert.True(viewModel.IsBalanceSheetSurfaceVisible);
        Assert.False(viewModel.IsProfitAndLossSurfaceVisible);
        Assert.False(viewModel.IsTrialBalanceSurfaceVisible);
        Assert.True(viewModel.IsDashboardSurfaceVisible);
        // From the journals: assets of 1,600.00 equal liabilities of 300.00 plus equity of
        // 1,000.00 plus the 300.00 profit, which is not counted in the equity total.
        Assert.Equal("1,600.00", viewModel.BalanceSheetAssetsTotal);
        Assert.Equal("300.00", viewModel.BalanceSheetLiabilitiesTotal);
        Assert.Equal("1,000.00", viewModel.BalanceSheetEquityTotal);
        Assert.Equal("Business Bank", Assert.Single(viewModel.BalanceSheetAssets).Name);

        viewModel.ShowProfitAndLossReportCommand!.Execute(null);
        Assert.False(viewModel.IsBalanceSheetSurfaceVisible);
        Assert.True(viewModel.IsProfitAndLossSurfaceVisible);
        Assert.Equal("500.00", viewModel.ProfitAndLossSalesTotal);
        Assert.Equal("200.00", viewModel.ProfitAndLossOperatingExpensesTotal);
        Assert.Equal("300.00", viewModel.ProfitAndLossNetOperatingProfit);
        Assert.Equal("Profit", viewModel.ProfitAndLossState);
        // Only the sale and stationery journals touch revenue or expense accounts, so the period
        // runs from the first of them to the second; the capital and loan journals fall outside
        // it.
        Assert.Equal("Period: 2024-02-01 to 2024-02-15", viewModel.ProfitAndLossPeriodCoverage);
        Assert.Equal("1 income accounts", viewModel.ProfitAndLossIncomeAccountCountText);
        Assert.Equal("1 expense accounts", viewModel.ProfitAndLossExpenseAccountCountText);
        Assert.Equal("Net Operating Profit 300.00 = Sales 500.00 - Expenses 200.00", viewModel.ProfitAndLossCheckLabel);
        Assert.Equal("Sales", Assert.Single(viewModel.ProfitAndLossIncomeAccounts).Name);
        Assert.True(viewModel.HasProfitAndLossIncomeAccounts);
        Assert.False(viewModel.HasNoProfitAndLossIncomeAccounts);
        Assert.Equal("Office Expenses", Assert.Single(viewModel.ProfitAndLossExpenseAccounts).Name);
        Assert.True(viewModel.HasProfitAndLossExpenseAccounts);
        Assert.False(viewModel.HasNoProfitAndLossExpenseAccounts);

        viewModel.ShowTrialBalanceReportCommand!.Execute(null);
        Assert.False(viewModel.IsProfitAndLossSurfaceVisible);
        Assert.True(viewModel.IsTrialBalanceSurfaceVisible);
        // Debits and credits of 2,000.00 are the sums of the positive and of the negative line
        // amounts (1000 + 500 + 200 + 300 on each side); netting each account first would give
        // 1,800.00 instead.
        Assert.Equal("5", viewModel.TrialBalanceFeature.AccountCount);
        Assert.Equal("2,000.00", viewModel.TrialBalanceFeature.Debits);
        Assert.Equal("2,000.00", viewModel.TrialBalanceFeature.Credits);
        Assert.Equal("Balanced", viewModel.TrialBalanceFeature.State);
    }

    [AvaloniaFact]
    public async Task ExportCsvWritesTheBalanceSheetToThePickedDestination()
    {
        var viewModel = NewWindowViewModel();
        var destination = new MemoryStream();
        string? suggestedName = null;
        // Captures the suggested file name and hands back an in-memory stream in place of a save
        // dialog.
        viewModel.PickCsvDestinationAsync = (name, _) =>
        {
            suggestedName = name;
            return Task.FromResult<Stream>(destination);
        };
        await viewModel.OpenDashboardCommand!.ExecuteAsync(null);

        await viewModel.ExportBalanceSheetCommand.ExecuteAsync(null);

        Assert.StartsWith("Balance_Sheet_Export_", suggestedName);
        // A leading byte order mark is trimmed if written, and both line endings are accepted, so
        // the check holds for either newline convention; dropping empty entries removes a trailing
        // blank line.
        var lines = Encoding.UTF8.GetString(destination.ToArray()).TrimStart('\uFEFF').Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(
            [
                "\"Section\",\"Code\",\"Name\",\"Type\",\"Balance\"",
                "\"Assets\",\"090\",\"Business Bank\",\"BANK\",\"1,600.00\"",
                "\"Liabilities\",\"800\",\"Bank Loan\",\"TERMLIAB\",\"300.00\"",
                "\"Equity\",\"970\",\"Owner Funds\",\"EQUITY\",\"1,000.00\""
            ],
            lines);
        // The count covers data rows only, three accounts without the header; the revenue and
        // expense accounts have no balance sheet section.
        Assert.Equal("Exported 3 balance sheet rows to CSV.", viewModel.StatusMessage);
    }

    [AvaloniaFact]
    public async Task MetadataSavesIntoTheWorkspaceAndRefusesABadDate()
    {
        var viewModel = NewWindowViewModel();
        await viewModel.OpenDashboardCommand!.ExecuteAsync(null);

        viewModel.EditGardeVoMetadataCommand!.Execute(null);
        Assert.True(viewModel.IsGardeVoMetadataSurfaceVisible);
        var metadata = viewModel.GardeVoMetadata!;
        metadata.BusinessLegalName = "Acme Holdings Ltd";
        metadata.ReviewerEmail = "reviewer@example.com";
        // A day-first date fails validation, so the save keeps the form open, names the expected
        // YYYY-MM-DD format and writes no GardeVoMetadata table.
        metadata.ScopePeriodStart = "01/02/2024";

        await viewModel.SaveGardeVoMetadataCommand!.ExecuteAsync(null);
        Assert.True(viewModel.IsGardeVoMetadataSurfaceVisible);
        Assert.Contains("YYYY-MM-DD", viewModel.StatusMessage);
        Assert.False(viewModel.CurrentReportData.Tables.ContainsKey("GardeVoMetadata"));

        // With both dates in ISO form the save succeeds, closes the form and stores exactly one
        // row in the workspace data.
        metadata.ScopePeriodStart = "2024-01-01";
        metadata.ScopePeriodEnd = "2024-03-31";
        await viewModel.SaveGardeVoMetadataCommand.ExecuteAsync(null);
        Assert.Equal("GardeVo metadata saved.", viewModel.StatusMessage);
        Assert.True(viewModel.IsDashboardSurfaceVisible);
        Assert.False(viewModel.IsGardeVoMetadataSurfaceVisible);
        var row = Assert.Single(viewModel.CurrentReportData.Tables["GardeVoMetadata"].Rows);
        Assert.Equal("Acme Holdings Ltd", row["BusinessLegalName"]);
        Assert.Equal("2024-01-01", row["ScopePeriodStart"]);

        // A second view model reopens the saved workspace from the recent list and reads the
        // metadata back from it.
        var reopened = NewWindowViewModel();
        await reopened.OpenRecentWorkspaceCommand.ExecuteAsync(Assert.Single(reopened.RecentWorkspaces));
        reopened.EditGardeVoMetadataCommand!.Execute(null);
        Assert.Equal("Acme Holdings Ltd", reopened.GardeVoMetadata!.BusinessLegalName);
        Assert.Equal("reviewer@example.com", reopened.GardeVoMetadata.ReviewerEmail);
        Assert.Equal("2024-03-31", reopened.GardeVoMetadata.ScopePeriodEnd);

        // Cancel drops the unsaved edit; the form is read again after the cancel and still holds
        // the saved name.
        reopened.GardeVoMetadata.BusinessLegalName = "Edited";
        reopened.CancelGardeVoMetadataCommand!.Execute(null);
        Assert.True(reopened.IsDashboardSurfaceVisible);
        Assert.Equal("Acme Holdings Ltd", reopened.GardeVoMetadata!.BusinessLegalName);

        // The CSV folder has no organisation details, so the business default is blank; the
        // reviewer fields stay.
        reopened.ApplyBusinessDefaultsAgainCommand.Execute(null);
        Assert.Equal("", reopened.GardeVoMetadata!.BusinessLegalName);
        Assert.Equal("reviewer@example.com", reopened.GardeVoMetadata.ReviewerEmail);
        Assert.True(reopened.IsGardeVoMetadataSurfaceVisible);
    }

    [AvaloniaFact]
    public async Task TheDemoLoadedOverAnOpenWorkspaceGetsAWorkspaceOfItsOwn()
    {
        var viewModel = NewWindowViewModel();
        await viewModel.OpenDashboardCommand!.ExecuteAsync(null);
        var folderWorkspace = Assert.Single(viewModel.RecentWorkspaces).DatabasePath;

        // Loading the demo while a folder workspace is open must not write over it. The demo gets
        // a new database listed first, and the folder workspace, reopened in a fresh view model,
        // still shows its own name and sales.
        await viewModel.LoadDemoWorkspaceCommand.ExecuteAsync(null);

        Assert.Equal("QuareVik Demo Workspace", viewModel.WorkspaceName);
        Assert.Equal(2, viewModel.RecentWorkspaces.Count);
        Assert.NotEqual(folderWorkspace, viewModel.RecentWorkspaces[0].DatabasePath);
        var reopened = NewWindowViewModel();
        await reopened.OpenRecentWorkspaceCommand.ExecuteAsync(reopened.RecentWorkspaces.Single(recent => recent.DatabasePath == folderWorkspace));
        Assert.Equal(Path.GetFileName(_csvFolder), reopened.WorkspaceName);
        Assert.Equal("500.00", reopened.ProfitAndLossSalesTotal);
    }

    [AvaloniaFact]
    public async Task BusinessDefaultsInASecondWorkspaceDoNotTakeTheFirstOnesMetadata()
    {
        var viewModel = NewWindowViewModel();
        await viewModel.OpenDashboardCommand!.ExecuteAsync(null);
        viewModel.EditGardeVoMetadataCommand!.Execute(null);
        // Reviewer and scope values saved in the first workspace must not carry over when the
        // defaults are applied again in the second, whose copy of the same CSVs gives blank
        // values.
        viewModel.GardeVoMetadata!.ReviewerFirstName = "Rua";
        viewModel.GardeVoMetadata.ScopePeriodStart = "2025-01-01";
        await viewModel.SaveGardeVoMetadataCommand!.ExecuteAsync(null);

        var secondFolder = CreateSecondFolder();
        viewModel.PickAttachmentFolderAsync = _ => Task.FromResult<string?>(secondFolder);
        // This is the same view model with a new picker result, so this open switches the current
        // workspace before the defaults are applied again.
        await viewModel.OpenDashboardCommand.ExecuteAsync(null);
        viewModel.ApplyBusinessDefaultsAgainCommand.Execute(null);

        Assert.Equal("", viewModel.GardeVoMetadata!.ReviewerFirstName);
        Assert.Equal("", viewModel.GardeVoMetadata.ScopePeriodStart);
    }

    [AvaloniaFact]
    public async Task RecentWorkspacesRefreshOpenRevealRenameAndDelete()
    {
        // A second folder with the same files: each opened folder gets its own workspace.
        var secondFolder = CreateSecondFolder();

        var viewModel = NewWindowViewModel();
        await viewModel.OpenDashboardCommand!.ExecuteAsync(null);
        viewModel.PickAttachmentFolderAsync = _ => Task.FromResult<string?>(secondFolder);
        await viewModel.OpenDashboardCommand.ExecuteAsync(null);
        // The most recently opened workspace is listed first, named after its folder.
        Assert.Equal(2, viewModel.RecentWorkspaces.Count);
        Assert.Equal("Second Extract", viewModel.RecentWorkspaces[0].DisplayName);
        Assert.NotEqual(viewModel.RecentWorkspaces[0].DatabasePath, viewModel.RecentWorkspaces[1].DatabasePath);

        // The older workspace's database is deleted outside the view model; the refresh then drops
        // the entry whose file is gone.
        File.Delete(viewModel.RecentWorkspaces[1].DatabasePath);
        viewModel.RefreshRecentWorkspacesCommand!.Execute(null);
        var recent = Assert.Single(viewModel.RecentWorkspaces);

        string? revealed = null;
        // Stands in for the desktop reveal; the command passes it the entry's database path.
        viewModel.RevealLocalFileAsync = path =>
        {
            revealed = path;
            return Task.CompletedTask;
        };
        await viewModel.OpenRecentWorkspaceLocationCommand!.ExecuteAsync(recent);
        Assert.Equal(recent.DatabasePath, revealed);

        // A fresh view model reads the remaining entry from the shared app data folder and can
        // open it without any picker.
        var other = NewWindowViewModel();
        Assert.False(other.HasDashboardData);
        await other.OpenRecentWorkspaceCommand.ExecuteAsync(Assert.Single(other.RecentWorkspaces));
        Assert.True(other.HasDashboardData);
        Assert.Equal("500.00", other.ProfitAndLossSalesTotal);

        // The test answers the rename prompt with a fixed name; because the renamed workspace is
        // the open one, the current workspace name changes too.
        other.RequestWorkspaceNameAsync = (_, _, _) => Task.FromResult<string?>("Acme Holdings");
        await other.RenameRecentWorkspaceCommand.ExecuteAsync(other.RecentWorkspaces[0]);
        Assert.Equal("Acme Holdings", Assert.Single(other.RecentWorkspaces).DisplayName);
        Assert.Equal("Acme Holdings", other.WorkspaceName);

        // Confirming the delete removes the entry, its database file and the loaded dashboard.
        other.ConfirmDeleteWorkspaceAsync = (_, _, _) => Task.FromResult(true);
        var databasePath = other.RecentWorkspaces[0].DatabasePath;
        await other.DeleteRecentWorkspaceCommand.ExecuteAsync(other.RecentWorkspaces[0]);
        Assert.Empty(other.RecentWorkspaces);
        Assert.False(File.Exists(databasePath));
        Assert.False(other.HasDashboardData);
    }

    /// <summary>
    /// The window itself, laid out over a loaded workspace with a recent entry and the trial
    /// balance showing, so every binding of its templates is built.
    /// </summary>
    [AvaloniaFact]
    public void TheWindowShowsTheRecentListAndTheTrialBalanceView()
    {
        var viewModel = NewWindowViewModel();
        // The test method is synchronous, so it pumps the UI dispatcher until the open completes,
        // which lets any continuation queued there run; GetResult then rethrows any failure from
        // the open.
        var open = viewModel.OpenDashboardCommand!.ExecuteAsync(null);
        while (!open.IsCompleted)
        {
            Dispatcher.UIThread.RunJobs();
        }

        open.GetAwaiter().GetResult();
        viewModel.ShowTrialBalanceReportCommand!.Execute(null);
        // Binding the loaded view model to a real window and running the queued jobs after Show
        // builds the visual tree, so its descendants can be searched.
        var window = new global::GardeVo.QuareVik.App.MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var trialBalanceView = window.GetVisualDescendants().OfType<TrialBalanceView>().Single();
        Assert.True(trialBalanceView.IsEffectivelyVisible);
        Assert.Same(viewModel.TrialBalanceFeature, trialBalanceView.DataContext);
        // Collects the text of every TextBlock; the workspace name, the trial balance total and an
        // account name must each be rendered somewhere.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains(Path.GetFileName(_csvFolder), texts);
        Assert.Contains("2,000.00", texts);
        Assert.Contains("Business Bank", texts);
        window.Close();
    }
}
