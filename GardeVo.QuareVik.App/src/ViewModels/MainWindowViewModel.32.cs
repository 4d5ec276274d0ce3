/*
 * Holds the main window's view state as observable fields: display modes, status and summary
 * texts, the selected table, and the filter inputs for tables, history notes and table sections.
 * The CommunityToolkit.Mvvm generator turns each [ObservableProperty] field into a public property
 * that raises PropertyChanged when set. [NotifyPropertyChangedFor] also raises change notices for
 * the named dependent properties, so bound views re-read them. The initial strings are the texts
 * shown before any data is loaded.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Configuration;
using GardeVo.QuareVik.Core.Exceptions;
using GardeVo.QuareVik.Core.Logging;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using GardeVo.QuareVik.App.Messaging.Messages;
using GardeVo.QuareVik.App.Services.Interfaces;
using GardeVo.QuareVik.Import.Services;
using GardeVo.QuareVik.App.Views;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Changing greyscale mode also signals HeaderGreyscaleLabel, so bindings re-read the label
    /// alongside the flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderGreyscaleLabel))]
    private bool isGreyscaleMode;

    [ObservableProperty]
    private bool isRowColorCodingEnabled;

    /// <summary>
    /// Toggling forensic mode also raises a change notice for HeaderDataModeLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderDataModeLabel))]
    private bool isForensicMode;

    /// <summary>
    /// GetApplicationVersion is called from a field initializer, so it must be static. The summary
    /// text is built once, when each view model instance is constructed.
    /// </summary>
    [ObservableProperty]
    private string appearanceSummary = $"GardeVo.QuareVik v{GetApplicationVersion()}\n" +
        $"Native auth, metadata, and session review placeholders are retained so routes can be replaced with Native API calls later.";

    [ObservableProperty]
    private string protectedStandaloneExpiryDate = "No protected standalone package unlocked yet.";

    [ObservableProperty]
    private bool isProtectedPackageMode;

    [ObservableProperty]
    private string protectedPackagePermissionSummary = "No decrypted standalone permissions.";

    /// <summary>
    /// Selecting a different table raises change notices for five dependent properties, so the
    /// record-detail panels, the notes check and the filter heading all refresh together. Assigning
    /// the same name again raises nothing, because the generated setter compares the old and new
    /// values first.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceRecord))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(IsHistoryNotesTableSelected))]
    [NotifyPropertyChangedFor(nameof(SelectedTableFilterHeading))]
    private string selectedTableName = "Select a table";

    [ObservableProperty]
    private string selectedTableSummary = "Choose a table to see its extracted rows.";

    [ObservableProperty]
    private string organisationDetailsSummary = "Organisation details unavailable.";

    [ObservableProperty]
    private string gardeVoMetadataSummary = "GardeVo metadata not loaded.";

    [ObservableProperty]
    private string gardeVoManifestSummary = "No embedded manifest loaded.";

    [ObservableProperty]
    private bool hasGardeVoManifestFields;

    [ObservableProperty]
    private bool hasGardeVoMetadataSnapshots;

    [ObservableProperty]
    private string tableFilterText = string.Empty;

    [ObservableProperty]
    private string selectedColumnFilter = "Any column";

    [ObservableProperty]
    private string columnFilterText = string.Empty;

    /// <summary>
    /// The history-notes from-date is held twice, as text and as a nullable DateTimeOffset. It
    /// starts as empty text and null.
    /// </summary>
    [ObservableProperty]
    private string historyNotesDateFrom = string.Empty;

    [ObservableProperty]
    private DateTimeOffset? historyNotesDateFromValue;

    [ObservableProperty]
    private string historyNotesDateTo = string.Empty;

    [ObservableProperty]
    private DateTimeOffset? historyNotesDateToValue;

    [ObservableProperty]
    private string historyNotesSearchText = string.Empty;

    [ObservableProperty]
    private string historyNotesFilterSummary = "Enter a date or select a cell to search notes.";

    [ObservableProperty]
    private bool isTableSectionFilterVisible;

    /// <summary>
    /// Both section pickers start at AnyTableSectionFilterValue. Because it is read in a field
    /// initializer, it must be a static or const member.
    /// </summary>
    [ObservableProperty]
    private string selectedTableSectionStatus = AnyTableSectionFilterValue;

    [ObservableProperty]
    private string selectedTableSectionType = AnyTableSectionFilterValue;

    [ObservableProperty]
    private string tableSectionDateFrom = string.Empty;

    [ObservableProperty]
    private DateTimeOffset? tableSectionDateFromValue;

    [ObservableProperty]
    private string tableSectionDateTo = string.Empty;

    /// <summary>
    /// This matches the from-date pairing: the end of the section date range is held as text and as
    /// a nullable value, starting empty and null.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? tableSectionDateToValue;
}
