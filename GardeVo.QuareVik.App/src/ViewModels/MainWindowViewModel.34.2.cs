using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    // Back-dated postings tab: summary text, the total / critical /
    // high / medium / low flag tiles and the grid's search filter.
    [ObservableProperty]
    private string backDatedSummary = "Back-dated inv_User-3 SLA workbench idle.";
    /// <summary>
    /// Counts are kept as display strings, so new values must be formatted before assignment, and
    /// arithmetic needs parsing first.
    /// </summary>
    [ObservableProperty]
    private string backDatedTotalFlags = "0";
    [ObservableProperty]
    private string backDatedCriticalFlags = "0";
    [ObservableProperty]
    private string backDatedHighFlags = "0";
    [ObservableProperty]
    private string backDatedMediumFlags = "0";
    [ObservableProperty]
    private string backDatedLowFlags = "0";
    /// <summary>
    /// Each search filter starts at the literal text "All", so code reading the filter sees that
    /// word rather than an empty string on first load.
    /// </summary>
    [ObservableProperty]
    private string backDatedSearchText = "All";

    // Payment chain fracture tab: summary text, the total / unlinked
    // payments / unrecognised revenue / unposted bills / orphan credits
    // tiles and the grid's search filter.
    [ObservableProperty]
    private string chainFractureSummary = "Payment chain fracture workbench idle.";
    [ObservableProperty]
    private string chainFractureTotal = "0";
    [ObservableProperty]
    private string chainFractureUnlinkedPayments = "0";
    [ObservableProperty]
    private string chainFractureUnrecognisedRevenue = "0";
    [ObservableProperty]
    private string chainFractureUnpostedBills = "0";
    [ObservableProperty]
    private string chainFractureOrphanCredits = "0";
    [ObservableProperty]
    private string chainFractureSearchText = "All";

    // Customer payment performance tab: summary text, the customer
    // count / average days to pay / average on-time / total outstanding
    // tiles, the DateFrom / DateTo filter pair and the grid's search
    // filter.
    [ObservableProperty]
    private string paymentPerformanceSummary = "Customer payment behaviour impact-analysis workbench idle.";
    [ObservableProperty]
    private string paymentPerformanceCustomerCount = "0";
    /// <summary>
    /// Tiles that hold averages or amounts start at "n/a" rather than "0", so every tile is typed
    /// as string to carry either form.
    /// </summary>
    [ObservableProperty]
    private string paymentPerformanceAverageDaysToPay = "n/a";
    [ObservableProperty]
    private string paymentPerformanceAverageOnTime = "n/a";
    [ObservableProperty]
    private string paymentPerformanceTotalOutstanding = "n/a";
    /// <summary>
    /// The date range starts as an empty string, not a parsed date, so anything reading this pair
    /// must accept empty text as well as a typed date.
    /// </summary>
    [ObservableProperty]
    private string paymentPerformanceDateFrom = string.Empty;
    [ObservableProperty]
    private string paymentPerformanceDateTo = string.Empty;
    [ObservableProperty]
    private string paymentPerformanceSearchText = "All";

    // Task performance tracking tab: summary text, the slots / options /
    // tracked line items / net amount tiles, the grid's search filter
    // and the expand-all button label.
    [ObservableProperty]
    private string trackingUsageSummary = "Task performance tracking auditing workbench idle.";
    [ObservableProperty]
    private string trackingUsageSlots = "0";
    [ObservableProperty]
    private string trackingUsageOptions = "0";
    [ObservableProperty]
    private string trackingUsageTrackedLineItems = "0";
    [ObservableProperty]
    private string trackingUsageNetAmount = "n/a";
    [ObservableProperty]
    private string trackingUsageSearchText = "All";
    /// <summary>
    /// This holds the button's caption text, not an expanded or collapsed flag; any toggle has to
    /// rewrite the text itself.
    /// </summary>
    [ObservableProperty]
    private string trackingUsageExpandAllLabel = "Expand all";

    // Transaction trail tab: summary text and the total / complete
    // chain tiles.
    [ObservableProperty]
    private string transactionTrailSummary = "Transaction trail idle.";
    /// <summary>
    /// Complete chains are shown beside the total and start at "0" like it.
    /// </summary>
    [ObservableProperty]
    private string transactionTrailTotalChains = "0";
    [ObservableProperty]
    private string transactionTrailCompleteChains = "0";
}
