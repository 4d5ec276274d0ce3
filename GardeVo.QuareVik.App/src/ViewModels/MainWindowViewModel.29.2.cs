/*
 * Holds the observable state of the main window view model: the selected table and its summary,
 * text summaries of organisation details and GardeVo metadata and manifest data, and the filter
 * inputs for history notes and table sections. Each member is a partial property whose backing
 * field and change notification come from CommunityToolkit.Mvvm's ObservableProperty source
 * generator, so bound Avalonia views refresh when a value is set. This part of the class holds
 * only state, with no methods.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Coordinators;
using GardeVo.QuareVik.App.Factories;
using GardeVo.QuareVik.Core.Enums;
using GardeVo.QuareVik.Import.GardeVo;
using GardeVo.QuareVik.Reports.Presenters;
using GardeVo.QuareVik.Storage.Models;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Main window view model that orchestrates navigation and delegates commands.
/// Implements the Coordinator pattern for clean MVVM architecture.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Setting the selected table also raises change notifications for the five members named
    /// below, so bindings to them re-read their values. A new member that depends on the table name
    /// needs its own NotifyPropertyChangedFor line here, or the view will keep showing its old
    /// value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceRecord))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(IsHistoryNotesTableSelected))]
    [NotifyPropertyChangedFor(nameof(SelectedTableFilterHeading))]
    public partial string SelectedTableName { get; set; }
    
    [ObservableProperty]
    public partial string SelectedTableSummary { get; set; }
    
    [ObservableProperty]
    public partial string OrganisationDetailsSummary { get; set; }
    
    [ObservableProperty]
    public partial string GardeVoMetadataSummary { get; set; }
    
    [ObservableProperty]
    public partial string GardeVoManifestSummary { get; set; }
    
    /// <summary>
    /// The generated setters raise a change notification only when the new value differs from the
    /// current one, so setting the same flag again does not refresh the view.
    /// </summary>
    [ObservableProperty]
    public partial bool HasGardeVoManifestFields { get; set; }
    
    [ObservableProperty]
    public partial bool HasGardeVoMetadataSnapshots { get; set; }
    
    [ObservableProperty]
    public partial string TableFilterText { get; set; }
    
    [ObservableProperty]
    public partial string SelectedColumnFilter { get; set; }
    
    [ObservableProperty]
    public partial string ColumnFilterText { get; set; }
    
    /// <summary>
    /// Each history note date bound has a text form and a nullable DateTimeOffset form. The
    /// nullable type lets a bound date picker hold no date at all.
    /// </summary>
    [ObservableProperty]
    public partial string HistoryNotesDateFrom { get; set; }
    
    [ObservableProperty]
    public partial DateTimeOffset? HistoryNotesDateFromValue { get; set; }
    
    [ObservableProperty]
    public partial string HistoryNotesDateTo { get; set; }
    
    [ObservableProperty]
    public partial DateTimeOffset? HistoryNotesDateToValue { get; set; }
    
    [ObservableProperty]
    public partial string HistoryNotesSearchText { get; set; }
    
    [ObservableProperty]
    public partial string HistoryNotesFilterSummary { get; set; }
    
    [ObservableProperty]
    public partial bool IsTableSectionFilterVisible { get; set; }
    
    [ObservableProperty]
    public partial string SelectedTableSectionStatus { get; set; }
    
    [ObservableProperty]
    public partial string SelectedTableSectionType { get; set; }
    
    [ObservableProperty]
    public partial string TableSectionDateFrom { get; set; }
    
    [ObservableProperty]
    public partial DateTimeOffset? TableSectionDateFromValue { get; set; }
    
    [ObservableProperty]
    public partial string TableSectionDateTo { get; set; }
    
    [ObservableProperty]
    public partial DateTimeOffset? TableSectionDateToValue { get; set; }
    
    [ObservableProperty]
    public partial string TableSectionContactSearch { get; set; }
    
    [ObservableProperty]
    public partial string TableSectionReferenceSearch { get; set; }
    
    [ObservableProperty]
    public partial string TableSectionFilterSummary { get; set; }
    
    /// <summary>
    /// These four flags each control whether one kind of table section filter is shown: status,
    /// type, date range and primary search.
    /// </summary>
    [ObservableProperty]
    public partial bool IsTableSectionStatusFilterVisible { get; set; }
    
    [ObservableProperty]
    public partial bool IsTableSectionTypeFilterVisible { get; set; }
    
    [ObservableProperty]
    public partial bool IsTableSectionDateFilterVisible { get; set; }
    
    [ObservableProperty]
    public partial bool IsTableSectionPrimarySearchVisible { get; set; }
}
