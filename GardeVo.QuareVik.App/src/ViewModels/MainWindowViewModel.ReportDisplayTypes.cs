/*
 * Defines the read-only display rows and summary holders for the balance-sheet and profit-and-loss
 * views, with labels already formatted as strings. It also holds the part of MainWindowViewModel
 * that wires the dashboard commands. Those commands import every CSV in a folder into a new
 * workspace, list and reveal recent workspaces, switch between the three report surfaces and
 * export the balance sheet to CSV. They also edit the metadata kept in the last row of the
 * "GardeVoMetadata" table. The current report data, the open workspace path and its passphrase are
 * shared between the import and metadata-save paths. Saving writes to the encrypted store only
 * when both workspace values are set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core.Exceptions;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Storage.Services;
using IOFile = System.IO.File;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Import.Configuration;
using GardeVo.QuareVik.Reports;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.Messaging;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Configuration;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.Storage.Persistence;
using ApplicationException = GardeVo.QuareVik.Core.Exceptions.ApplicationException;

namespace GardeVo.QuareVik.App.ViewModels;

internal enum MainTab
{
    DataCollection,
    DataCleanup,
    Controls
}

internal enum SurfaceScreen
{
    StartScreen,
    MainApp,
    ClientSpace,
    DataCollectionWorkspace,
    DataCleanupWorkspace,
    TrialBalance
}

/// <summary>
/// Immutable row for the balance-sheet lists; the balance arrives already formatted.
/// </summary>
internal class BalanceSheetAccountDisplayLine(string name, string code, string type, string balanceLabel)
{
    public string Name { get; } = name;

    public string Code { get; } = code;

    public string Type { get; } = type;

    public string BalanceLabel { get; } = balanceLabel;
}

/// <summary>
/// Totals and labels are preformatted strings; only MatchedLineCount stays numeric.
/// </summary>
internal sealed class BalanceSheetSummaryState(
    string balanceSheetState,
    string asAtDate,
    string difference,
    string checkLabel,
    string assetsTotal,
    string liabilitiesTotal,
    string equityTotal,
    string liabilitiesAndEquityTotal,
    string summary,
    IList<BalanceSheetAccountDisplayLine> assets,
    IList<BalanceSheetAccountDisplayLine> liabilities,
    IList<BalanceSheetAccountDisplayLine> equity,
    int matchedLineCount)
{
    public string BalanceSheetState { get; } = balanceSheetState;

    public string AsAtDate { get; } = asAtDate;

    public string Difference { get; } = difference;

    public string CheckLabel { get; } = checkLabel;

    public string AssetsTotal { get; } = assetsTotal;

    public string LiabilitiesTotal { get; } = liabilitiesTotal;

    public string EquityTotal { get; } = equityTotal;

    public string LiabilitiesAndEquityTotal { get; } = liabilitiesAndEquityTotal;

    public string Summary { get; } = summary;

    public IList<BalanceSheetAccountDisplayLine> Assets { get; } = assets;

    public IList<BalanceSheetAccountDisplayLine> Liabilities { get; } = liabilities;

    public IList<BalanceSheetAccountDisplayLine> Equity { get; } = equity;

    public int MatchedLineCount { get; } = matchedLineCount;
}

internal class ProfitAndLossAccountDisplayLine(
    string name,
    string code,
    string type,
    string lineCountLabel,
    string amountLabel)
{
    public string Name { get; } = name;

    public string Code { get; } = code;

    public string Type { get; } = type;

    public string LineCountLabel { get; } = lineCountLabel;

    public string AmountLabel { get; } = amountLabel;
}

internal sealed class ProfitAndLossSummaryState(
    string periodCoverage,
    string profitAndLossState,
    string salesTotal,
    string operatingExpensesTotal,
    string netOperatingProfit,
    string incomeAccountCountText,
    string expenseAccountCountText,
    string checkLabel,
    string summary,
    IList<ProfitAndLossAccountDisplayLine> incomeAccounts,
    IList<ProfitAndLossAccountDisplayLine> expenseAccounts,
    int matchedLineCount)
{
    public string PeriodCoverage { get; } = periodCoverage;

    public string ProfitAndLossState { get; } = profitAndLossState;

    public string SalesTotal { get; } = salesTotal;

    public string OperatingExpensesTotal { get; } = operatingExpensesTotal;

    public string NetOperatingProfit { get; } = netOperatingProfit;

    public string IncomeAccountCountText { get; } = incomeAccountCountText;

    public string ExpenseAccountCountText { get; } = expenseAccountCountText;

    public string CheckLabel { get; } = checkLabel;

    public string Summary { get; } = summary;

    public IList<ProfitAndLossAccountDisplayLine> IncomeAccounts { get; } = incomeAccounts;

    public IList<ProfitAndLossAccountDisplayLine> ExpenseAccounts { get; } = expenseAccounts;

    public int MatchedLineCount { get; } = matchedLineCount;
}

/// <summary>
/// Formats its numbers once, at construction, with the invariant culture, so labels do not follow
/// the user's locale.
/// </summary>
public class BalanceSheetAccountViewModel
{
    public BalanceSheetAccountViewModel(
        string code,
        string name,
        string type,
        string accountClass,
        decimal balance,
        int lineCount,
        IReadOnlyList<IReadOnlyDictionary<string, string>> contributingRecords)
    {
        Code = code;
        Name = name;
        Type = type;
        AccountClass = accountClass;
        // N2 gives thousands separators and two decimals: 1234.5m becomes "1,234.50", and -0.004m
        // rounds to "0.00".
        BalanceLabel = balance.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        // N0 groups digits without decimals: 12000 becomes "12,000".
        LineCountLabel = lineCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        ContributingRecords = contributingRecords;
    }

    public string Code { get; }

    public string Name { get; }

    public string Type { get; }

    public string AccountClass { get; }

    public string BalanceLabel { get; }

    public string LineCountLabel { get; }

    public IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords { get; }
}

public partial class MainWindowViewModel : ViewModelBase
{
    public GardeVoMetadata? GardeVoMetadata { get; protected set; }

    public IAsyncRelayCommand? OpenDashboardCommand { get; private set; }
    public IRelayCommand? ShowBalanceSheetReportCommand { get; private set; }
    public IRelayCommand? ShowProfitAndLossReportCommand { get; private set; }
	public IRelayCommand? EditDashboardOrganisationDetailsCommand { get; private set; }
	public IRelayCommand? EditGardeVoMetadataCommand { get; private set; }
	public IAsyncRelayCommand? SaveGardeVoMetadataCommand { get; private set; }
	public IRelayCommand? CancelGardeVoMetadataCommand { get; private set; }
	public IRelayCommand? ShowTrialBalanceReportCommand { get; private set; }
    public IRelayCommand? RefreshRecentWorkspacesCommand { get; private set; }
    public IAsyncRelayCommand? OpenRecentWorkspaceLocationCommand { get; private set; }

    /// <summary>
    /// Points each dashboard command at the code that does its work, most of it under the older
    /// navigation names.
    /// </summary>
    private void InitializeDashboardActionCommands()
    {
        OpenDashboardCommand = new AsyncRelayCommand(OpenDashboardAsync);
        RefreshRecentWorkspacesCommand = new RelayCommand(RefreshRecentWorkspaces);
        OpenRecentWorkspaceLocationCommand = new AsyncRelayCommand<RecentWorkspaceViewModel?>(OpenRecentWorkspaceLocationAsync);
        // Copies whatever reference OpenOrganisationDetailsCommand holds at this moment, so that
        // command must be assigned before this method runs.
        EditDashboardOrganisationDetailsCommand = OpenOrganisationDetailsCommand;
        EditGardeVoMetadataCommand = new RelayCommand(EditGardeVoMetadata);
        SaveGardeVoMetadataCommand = new AsyncRelayCommand(SaveGardeVoMetadataAsync);
        CancelGardeVoMetadataCommand = new RelayCommand(CancelGardeVoMetadata);
        // These keys must match the string comparisons in ShowReportSurface exactly, or the
        // requested report stays hidden.
        ShowBalanceSheetReportCommand = new RelayCommand(() => ShowReportSurface("balance-sheet"));
        ShowProfitAndLossReportCommand = new RelayCommand(() => ShowReportSurface("profit-and-loss"));
        ShowTrialBalanceReportCommand = new RelayCommand(() => ShowReportSurface("trial-balance"));
    }

    /// <summary>
    /// Every CSV file in the picked folder becomes a section of a new encrypted workspace, which
    /// the dashboard then shows and the recent list keeps.
    /// </summary>
    private async Task OpenDashboardAsync(CancellationToken cancellationToken)
    {
        // The permission check runs before any picker opens, so a denied import never touches the
        // file system.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowDataImports, "Open Dashboard"))
        {
            return;
        }
        // The folder picker is a delegate that MainWindow attaches; it is null until the window
        // receives this view model.
        if (PickAttachmentFolderAsync is null)
        {
            StatusMessage = "Open Dashboard is unavailable until the desktop folder picker is attached.";
            return;
        }

        var folderPath = await PickAttachmentFolderAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            StatusMessage = "Open Dashboard cancelled.";
            return;
        }

        // Only the folder's top level is searched. The ordinal sort makes the section order
        // independent of file-system order, so "B.csv" comes before "a.csv". Each file is opened
        // here, before the import starts.
        var pickedFiles = Directory.GetFiles(folderPath, "*.csv")
            .Order(StringComparer.Ordinal)
            .Select(path => new PickedSectionImportFile(Path.GetFileName(path), IOFile.OpenRead(path)))
            .ToList();
        if (pickedFiles.Count == 0)
        {
            StatusMessage = $"No CSV files were found in {folderPath}.";
            return;
        }

        // The disposer closes every opened stream when the block exits, including when the import
        // throws.
        await using (var disposer = new PickedSectionImportFileDisposer(pickedFiles))
        {
            StatusMessage = $"Importing {pickedFiles.Count:N0} CSV section files...";
            var result = await _csvSectionImportService.ImportAsync(ToSectionInputs(pickedFiles), cancellationToken).ConfigureAwait(true);
            // The save writes into the open workspace while one is set, so it is let go here and
            // the folder gets a workspace of its own.
            if (result.Data.TableCount > 0)
            {
                _currentWorkspaceDatabasePath = null;
                _currentWorkspacePassphrase = null;
            }

            // Trimming the trailing separator keeps "…/Acme/" from yielding an empty name, giving
            // "Acme" instead.
            await LoadSectionImportResultAsync(result, Path.GetFileName(Path.TrimEndingDirectorySeparator(folderPath)), "CSV Section Import", cancellationToken).ConfigureAwait(true);
        }
    }

    private void RefreshRecentWorkspaces()
    {
        // Cleared first so that reloading does not append duplicate entries.
        RecentWorkspaces.Clear();
        LoadRecentWorkspaces();
        StatusMessage = $"{RecentWorkspaces.Count:N0} recent workspaces.";
    }

    private async Task OpenRecentWorkspaceLocationAsync(RecentWorkspaceViewModel? recentWorkspace)
    {
        // A null parameter, as a command can pass, does nothing.
        if (recentWorkspace == null)
        {
            return;
        }

        if (RevealLocalFileAsync is null)
        {
            StatusMessage = "Workspace folder reveal is unavailable until the desktop file opener is attached.";
            return;
        }

        await RevealLocalFileAsync(recentWorkspace.DatabasePath).ConfigureAwait(true);
        StatusMessage = "Revealed " + recentWorkspace.DisplayName + " in its workspace folder.";
    }

    /// <summary>
    /// Shows one report in the dashboard's report area and hides the other two.
    /// </summary>
    private void ShowReportSurface(string key)
    {
        // With no report data all three surfaces are hidden, and an unrecognised key also hides
        // all three.
        IsBalanceSheetSurfaceVisible = HasReportData && key == "balance-sheet";
        IsProfitAndLossSurfaceVisible = HasReportData && key == "profit-and-loss";
        IsTrialBalanceSurfaceVisible = HasReportData && key == "trial-balance";
    }

    /// <summary>
    /// The form opens with the metadata saved in the workspace's GardeVoMetadata section, and
    /// with the business defaults when none was saved.
    /// </summary>
    private void EditGardeVoMetadata()
    {
        SetGardeVoMetadata(ReadGardeVoMetadata(CurrentReportData) ?? BuildBusinessDefaults(new GardeVoMetadata()));
        OpenGardeVoMetadata();
    }

    [RelayCommand]
    private void ApplyBusinessDefaultsAgain()
    {
        // Unlike EditGardeVoMetadata, the defaults are laid over the saved metadata. The business
        // name is replaced while saved reviewer and scope fields are kept.
        SetGardeVoMetadata(BuildBusinessDefaults(ReadGardeVoMetadata(CurrentReportData) ?? new GardeVoMetadata()));
        OpenGardeVoMetadata();
        StatusMessage = "Business defaults applied from the organisation details.";
    }

    /// <summary>
    /// One CSV row per balance-sheet account, in the order the report lists them.
    /// </summary>
    [RelayCommand]
    private async Task ExportBalanceSheetAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Balance sheet CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Balance sheet CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        // Rows follow the report order: every asset, then every liability, then every equity
        // account, each tagged with its section name.
        var rows = BalanceSheetAssets.Select(account => ("Assets", account))
            .Concat(BalanceSheetLiabilities.Select(account => ("Liabilities", account)))
            .Concat(BalanceSheetEquity.Select(account => ("Equity", account)))
            .Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Section"] = row.Item1,
                ["Code"] = row.account.Code,
                ["Name"] = row.account.Name,
                ["Type"] = row.account.Type,
                ["Balance"] = row.account.BalanceLabel
            })
            .ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "There are no balance sheet rows to export.";
            return;
        }

        // The date in the suggested name is UTC, so near midnight it can differ from the local
        // date.
        var suggestedFileName = $"Balance_Sheet_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // await using disposes the destination stream once the export finishes or fails.
        await using var destination = await PickCsvDestinationAsync(suggestedFileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Balance sheet CSV export cancelled.";
            return;
        }

        // This table supplies only the header order and column description. The rows are passed
        // separately to ExportAsync, and no column is marked as PII.
        var table = new TableData
        {
            Headers = ["Section", "Code", "Name", "Type", "Balance"],
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = Array.Empty<string>()
        };
        await _csvExportService.ExportAsync(table, rows, destination, showPii: true, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} balance sheet rows to CSV.";
    }

    private void CancelGardeVoMetadata()
    {
        // Discards unsaved form edits by re-reading the stored metadata, then returns to the
        // default navigation item.
        SetGardeVoMetadata(ReadGardeVoMetadata(CurrentReportData));
        SelectNavigationItem(_defaultItem);
    }

    /// <summary>
    /// The form's fields are written into the last row of the GardeVoMetadata section, which is
    /// the row the metadata surface reads, and the workspace is saved.
    /// </summary>
    private async Task SaveGardeVoMetadataAsync(CancellationToken cancellationToken)
    {
        if (GardeVoMetadata is null)
        {
            return;
        }

        // Empty dates are allowed. A non-empty value must match yyyy-MM-dd exactly after trimming,
        // so surrounding spaces pass but a single-digit month or day is rejected and nothing is
        // saved.
        foreach (var (label, value) in new[] { ("Period Start", GardeVoMetadata.ScopePeriodStart), ("Period End", GardeVoMetadata.ScopePeriodEnd) })
        {
            if (!string.IsNullOrWhiteSpace(value) &&
                !DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            {
                StatusMessage = $"{label} '{value}' is not a date in YYYY-MM-DD form. The metadata was not saved.";
                return;
            }
        }

        // Keys are the property names, so ReadGardeVoMetadata later finds each value under the
        // same name.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [nameof(GardeVoMetadata.BusinessLegalName)] = GardeVoMetadata.BusinessLegalName.Trim(),
            [nameof(GardeVoMetadata.ReviewerFirstName)] = GardeVoMetadata.ReviewerFirstName.Trim(),
            [nameof(GardeVoMetadata.ReviewerLastName)] = GardeVoMetadata.ReviewerLastName.Trim(),
            [nameof(GardeVoMetadata.ReviewerEmail)] = GardeVoMetadata.ReviewerEmail.Trim(),
            [nameof(GardeVoMetadata.ReviewerPhone)] = GardeVoMetadata.ReviewerPhone.Trim(),
            [nameof(GardeVoMetadata.ScopePeriodStart)] = GardeVoMetadata.ScopePeriodStart.Trim(),
            [nameof(GardeVoMetadata.ScopePeriodEnd)] = GardeVoMetadata.ScopePeriodEnd.Trim(),
            [nameof(GardeVoMetadata.ScopeNoteToGardeVo)] = GardeVoMetadata.ScopeNoteToGardeVo.Trim()
        };
        // Works on a copy of the tables dictionary, so _latestReportData itself is not changed
        // until the save has gone through.
        var tables = new Dictionary<string, TableData>(_latestReportData.Tables, StringComparer.Ordinal);
        tables.TryGetValue("GardeVoMetadata", out var metadataTable);
        var rows = metadataTable?.Rows.ToList() ?? [];
        // Copies the existing last row, so any other columns it holds survive and only the form's
        // fields are overwritten.
        var row = new Dictionary<string, string>(rows.Count > 0 ? rows[^1] : new Dictionary<string, string>(), StringComparer.Ordinal);
        foreach (var field in fields)
        {
            row[field.Key] = field.Value;
        }

        // The last row is replaced rather than a new one appended, so the row count stays the same
        // and the reader, which takes rows[^1], finds the new values.
        if (rows.Count > 0)
        {
            rows[^1] = row;
        }
        else
        {
            rows.Add(row);
        }

        tables["GardeVoMetadata"] = new TableData
        {
            Headers = (metadataTable?.Headers ?? []).Concat(fields.Keys).Distinct(StringComparer.Ordinal).ToList(),
            Rows = rows,
            PiiColumns = metadataTable?.PiiColumns ?? []
        };
        var reportData = new ReportData { Tables = tables };

        // The store is written only when both a workspace path and a passphrase are set; otherwise
        // the change lives in memory only.
        if (!string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) && !string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            await using var store = await EncryptedWorkspaceStore.OpenAsync(
                _currentWorkspaceDatabasePath,
                _currentWorkspacePassphrase,
                cancellationToken).ConfigureAwait(true);
            await store.SaveReportDataAsync(reportData, cancellationToken).ConfigureAwait(true);
        }

        // Reached only after any store save completes, so a failed save leaves the in-memory data
        // unchanged.
        _latestReportData = reportData;
        ApplySelectedSnapshotView();
        SetGardeVoMetadata(ReadGardeVoMetadata(CurrentReportData));
        SelectNavigationItem(_defaultItem);
        StatusMessage = "GardeVo metadata saved.";
    }

    private void SetGardeVoMetadata(GardeVoMetadata? metadata)
    {
        GardeVoMetadata = metadata;
        // GardeVoMetadata is a plain property, so bindings are notified explicitly here.
        OnPropertyChanged(nameof(GardeVoMetadata));
    }

    /// <summary>
    /// Null when the section has no row with the form's fields.
    /// </summary>
    private static GardeVoMetadata? ReadGardeVoMetadata(ReportData reportData)
    {
        // A section with rows but without a BusinessLegalName column is treated as holding no
        // metadata.
        if (!reportData.Tables.TryGetValue("GardeVoMetadata", out var table) ||
            table.Rows.Count == 0 ||
            !table.Headers.Contains(nameof(GardeVoMetadata.BusinessLegalName)))
        {
            return null;
        }

        // Only the last row is read, which matches the row SaveGardeVoMetadataAsync writes.
        var row = table.Rows[^1];
        return new GardeVoMetadata
        {
            BusinessLegalName = Value(row, nameof(GardeVoMetadata.BusinessLegalName)),
            ReviewerFirstName = Value(row, nameof(GardeVoMetadata.ReviewerFirstName)),
            ReviewerLastName = Value(row, nameof(GardeVoMetadata.ReviewerLastName)),
            ReviewerEmail = Value(row, nameof(GardeVoMetadata.ReviewerEmail)),
            ReviewerPhone = Value(row, nameof(GardeVoMetadata.ReviewerPhone)),
            ScopePeriodStart = Value(row, nameof(GardeVoMetadata.ScopePeriodStart)),
            ScopePeriodEnd = Value(row, nameof(GardeVoMetadata.ScopePeriodEnd)),
            ScopeNoteToGardeVo = Value(row, nameof(GardeVoMetadata.ScopeNoteToGardeVo))
        };
    }

    /// <summary>
    /// The business fields come from the workspace's organisation details: the legal name, else
    /// the organisation name. The reviewer and scope fields are kept as they are.
    /// </summary>
    private GardeVoMetadata BuildBusinessDefaults(GardeVoMetadata metadata)
    {
        // Only the first OrganisationDetails row is consulted; when that table is absent or empty,
        // the name is empty.
        var organisationName = CurrentReportData.Tables.TryGetValue("OrganisationDetails", out var organisationTable) && organisationTable.Rows.Count > 0
            ? FirstNonEmpty(Value(organisationTable.Rows[0], "LegalName"), Value(organisationTable.Rows[0], "XeroOrganisationName"), Value(organisationTable.Rows[0], "OrganisationName"))
            : "";
        // Returns a new object and leaves the passed metadata unchanged.
        return new GardeVoMetadata
        {
            BusinessLegalName = organisationName,
            ReviewerFirstName = metadata.ReviewerFirstName,
            ReviewerLastName = metadata.ReviewerLastName,
            ReviewerEmail = metadata.ReviewerEmail,
            ReviewerPhone = metadata.ReviewerPhone,
            ScopePeriodStart = metadata.ScopePeriodStart,
            ScopePeriodEnd = metadata.ScopePeriodEnd,
            ScopeNoteToGardeVo = metadata.ScopeNoteToGardeVo
        };
    }
}
