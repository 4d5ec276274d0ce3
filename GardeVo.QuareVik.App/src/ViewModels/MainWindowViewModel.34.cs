/*
 * Declares part of the main window's bindable state. The CommunityToolkit source generator turns
 * each private field marked ObservableProperty into a public property that raises change
 * notification when set, so bound views refresh. The fields hold visibility flags and status text
 * for missing sections, search popups, version history, attachment linking, batch import, snapshot
 * viewing and comparison, global and advanced search, and a sales report. The initial values are
 * placeholder text that shows until workspace data replaces it.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Desktop.Models;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.Views;
using GardeVo.QuareVik.Export.Documents;
using GardeVo.QuareVik.Core.Models;
using GardeVo.QuareVik.Import.Sources.Sqlite;
using GardeVo.QuareVik.Storage.Services;
namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Setting this flag also raises a change notification for MissingSectionsToggleLabel, so a
    /// label computed from the flag refreshes in bound views.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MissingSectionsToggleLabel))]
    private bool isMissingSectionsListVisible;

    [ObservableProperty]
    private string missingSectionsSummary =
        "No sections currently have 0 records.";

    [ObservableProperty]
    private string missingSectionsDetail =
        "Only sections with at least one record are shown.";

    [ObservableProperty]
    private string searchResultPopupTitle = "Search Results";

    [ObservableProperty]
    private string searchResultPopupSubtitle = string.Empty;

    [ObservableProperty]
    private bool hasSelectedRecordVersionHistory;

    [ObservableProperty]
    private string selectedRecordVersionHistorySummary =
        "Select a saved row to inspect the earliest and latest captured workspace versions.";

    /// <summary>
    /// Empty until a Files folder is chosen. The generated property is LinkedAttachmentFolder,
    /// because the toolkit capitalizes the field's first letter.
    /// </summary>
    [ObservableProperty]
    private string linkedAttachmentFolder = string.Empty;

    [ObservableProperty]
    private string attachmentLinkSummary =
        "Open a table, choose a native Files folder, and link attachments by CustomerRef.";

    [ObservableProperty]
    private bool isAttachmentFolderBrowserVisible;

    [ObservableProperty]
    private string attachmentFolderBrowserSearchText = string.Empty;

    [ObservableProperty]
    private string attachmentFolderBrowserSummary =
        "Use Open Files to select a folder.";

    [ObservableProperty]
    private string attachmentFolderBrowserResultCount = "0 matches";

    [ObservableProperty]
    private string batchImportSummary =
        "Select a folder that already contains the workspace files to import.";

    /// <summary>
    /// Both this flag and isSnapshotCompareMode notify IsSnapshotViewAsOfSelectorVisible, so
    /// changing either one makes bindings re-read that selector's visibility.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotViewAsOfSelectorVisible))]
    private bool hasSnapshotOptions;

    /// <summary>
    /// Starts at the current-workspace option with zero records, and compare selections A and B
    /// start at the same text, so all three pickers show the same choice before any snapshots load.
    /// </summary>
    [ObservableProperty]
    private string selectedSnapshotOption =
        "Current Workspace (0 Records)";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotViewAsOfSelectorVisible))]
    private bool isSnapshotCompareMode;

    [ObservableProperty]
    private string selectedSnapshotCompareA =
        "Current Workspace (0 Records)";

    [ObservableProperty]
    private string selectedSnapshotCompareB =
        "Current Workspace (0 Records)";

    [ObservableProperty]
    private string snapshotSummary =
        "Open a workspace to inspect time-travel snapshots, compare two points, or view the current rows as of an earlier timestamp.";

    [ObservableProperty]
    private string sectionImportSummary =
        "Select a table to browse its rows and update imports.";

    [ObservableProperty]
    private string globalSearchText = string.Empty;

    [ObservableProperty]
    private string globalSearchSummary =
        "Search all saved workspace rows across tables by keyword.";

    [ObservableProperty]
    private string saveSearchName = string.Empty;

    [ObservableProperty]
    private string advancedSearchMatchMode = "All conditions";

    [ObservableProperty]
    private string advancedSearchSummary =
        "Advanced search: choose table, field, operator, and value.";

    [ObservableProperty]
    private string advancedSearchSaveName = string.Empty;

    [ObservableProperty]
    private string salesReportSummary =
        "Open a workspace to summarize saved invoice sales by customer and item.";

    /// <summary>
    /// The sales report counts and total are stored as preformatted strings that bindings show as
    /// they are, starting at "0", "0" and "$0.00".
    /// </summary>
    [ObservableProperty]
    private string salesReportCustomerCount = "0";

    [ObservableProperty]
    private string salesReportInvoiceCount = "0";

    [ObservableProperty]
    private string salesReportTotal = "$0.00";
}
