/*
 * Holds the observable state of the main window's reports table. This part covers the filter and
 * search inputs, paging, sorting, the selected record and the pop-ups, including the report
 * drill-down. Each field carries [ObservableProperty], so CommunityToolkit.Mvvm generates a public
 * property that raises PropertyChanged when set. The view binds to those generated properties. The
 * field initializers set the window's starting state before any data is loaded.
 */
using GardeVo.QuareVik.App.Contracts.Navigation;
using GardeVo.QuareVik.App.Contracts.Services;
using GardeVo.QuareVik.App.ModuleEditors;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Security;
using GardeVo.QuareVik.Export.Services.Writing;
using GardeVo.QuareVik.Import.Services.Parsing;
using System;
using System.IO.Compression;
using System.Security;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.OidcClient;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.Authentication;
using GardeVo.QuareVik.App.Messaging;
using GardeVo.QuareVik.Reports.Services.Authentication;
using GardeVo.QuareVik.Reports.Services.Linking;
using GardeVo.QuareVik.App.Security;
using GardeVo.QuareVik.Core.Services;

namespace GardeVo.QuareVik.App.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Both search texts start as empty strings rather than null, so bound text boxes and
        /// string checks see "" until the user types.
        /// </summary>
        [ObservableProperty]
        private string tableSectionContactSearch = "";

        [ObservableProperty]
        private string tableSectionReferenceSearch = "";

        [ObservableProperty]
        private string tableSectionFilterSummary = "Showing all reports rows.";

        /// <summary>
        /// These visibility flags default to false, so every optional filter and search control
        /// stays hidden until something turns it on.
        /// </summary>
        [ObservableProperty]
        private bool isTableSectionStatusFilterVisible;

        [ObservableProperty]
        private bool isTableSectionTypeFilterVisible;

        [ObservableProperty]
        private bool isTableSectionDateFilterVisible;

        [ObservableProperty]
        private bool isTableSectionPrimarySearchVisible;

        [ObservableProperty]
        private bool isTableSectionSecondarySearchVisible;

        /// <summary>
        /// Default label and placeholder texts for the two search boxes, shown until other values
        /// are assigned.
        /// </summary>
        [ObservableProperty]
        private string tableSectionPrimarySearchLabel = "Label";

        [ObservableProperty]
        private string tableSectionPrimarySearchPlaceholder = "Table section details";

        [ObservableProperty]
        private string tableSectionSecondarySearchLabel = "Archived by";

        [ObservableProperty]
        private string tableSectionSecondarySearchPlaceholder = "user@domain.tld";

        /// <summary>
        /// Page numbers start at 1. A change here raises PropertyChanged for both
        /// CanGoToPreviousPage and CanGoToNextPage, so controls bound to them refresh with the
        /// page.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGoToPreviousPage))]
        [NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
        private int currentPageNumber = 1;

        /// <summary>
        /// Only CanGoToNextPage is notified here, since the total page count affects moving
        /// forward.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGoToNextPage))]
        private int totalPages = 1;

        /// <summary>
        /// Starting text matching page 1 of 1 with zero records.
        /// </summary>
        [ObservableProperty]
        private string pageSummary = "Page 1 of 1 - 0 records";

        /// <summary>
        /// Ascending sort on the descriptor's default sort property, shown by its English name.
        /// sortSummary is a separate literal and does not follow this default if it changes.
        /// </summary>
        [ObservableProperty]
        private string sortHeader = ReportsModuleDescriptor.DefaultSortProperty.EnglishName;

        [ObservableProperty]
        private bool isSortDescending;

        [ObservableProperty]
        private string sortSummary = "Sorted by Type (A-Z).";

        [ObservableProperty]
        private string selectedRecordTitle = "Select a row";

        [ObservableProperty]
        private string selectedRecordSummary = "Record details will appear here.";

        /// <summary>
        /// All pop-up flags start false, so no pop-up is open at first.
        /// </summary>
        [ObservableProperty]
        private bool isSearchResultPopupVisible;

        [ObservableProperty]
        private bool isRecordNarrativePopupVisible;

        [ObservableProperty]
        private bool isRecordAttachmentsPopupVisible;

        [ObservableProperty]
        private bool isReportDrillDownPopupVisible;

        /// <summary>
        /// Drill-down texts start empty, the export file base defaults to "report", and the source
        /// section defaults to the catalog's overview section id.
        /// </summary>
        [ObservableProperty]
        private string reportDrillDownTitle = "";

        [ObservableProperty]
        private string reportDrillDownSubtitle = "";

        [ObservableProperty]
        private string reportDrillDownSearchText = "";

        [ObservableProperty]
        private string reportDrillDownSummary = "";

        [ObservableProperty]
        private string reportDrillDownFileBase = "report";

        [ObservableProperty]
        private string reportDrillDownSourceSection = ReportStatisticsDrillDownCatalog.OverviewSectionId;

        [ObservableProperty]
        private bool isQuickSearchPopupVisible;
    }
}
