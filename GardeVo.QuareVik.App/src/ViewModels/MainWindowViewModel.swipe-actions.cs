/*
 * Holds the typed detail view models for the selected record, plus present/absent flags for the
 * balance sheet groups, as observable properties. Setting any detail raises notifications for its
 * own flag and for the shared HasDesignedSelectedRecordDetail and HasGenericSelectedRecordDetail,
 * so bindings that depend on which detail is showing update.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInvoiceDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private InvoiceRecordDetailViewModel? selectedInvoiceDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedContactDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private ContactRecordDetailViewModel? selectedContactDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedItemDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private ItemRecordDetailViewModel? selectedItemDetail;

    /// <summary>
    /// This property notifies HasSelectedDesignedRecordDetail, which is a different property from
    /// HasDesignedSelectedRecordDetail, the one all four detail properties notify.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDesignedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasDesignedSelectedRecordDetail))]
    [NotifyPropertyChangedFor(nameof(HasGenericSelectedRecordDetail))]
    private DesignedRecordDetailViewModel? selectedDesignedRecordDetail;

    /// <summary>
    /// The Has and HasNo flags for assets, liabilities and equity are separate properties with no
    /// link between them in this code.
    /// </summary>
    [ObservableProperty]
    private bool hasBalanceSheetAssets;

    [ObservableProperty]
    private bool hasNoBalanceSheetAssets;

    [ObservableProperty]
    private bool hasBalanceSheetLiabilities;

    [ObservableProperty]
    private bool hasNoBalanceSheetLiabilities;

    [ObservableProperty]
    private bool hasBalanceSheetEquity;

    [ObservableProperty]
    private bool hasNoBalanceSheetEquity;
}
