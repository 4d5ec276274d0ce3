/*
 * Holds the bindable display state for aged payables, document attachment export, and Profit and
 * Loss reporting as private fields. The CommunityToolkit [ObservableProperty] attribute generates
 * a public property with change notification for each field, named in PascalCase (for example
 * AgedPayablesCurrent). Amounts and counts are kept as preformatted text, not numbers.
 */
using GardeVo.QuareVik.App;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Export.Models;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Import.CasImport.Models;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Reports.Models;
using GardeVo.QuareVik.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
  /// <summary>
  /// Each aged payables amount starts as "$0.00" text.
  /// </summary>
  [ObservableProperty]
  private string agedPayablesCurrent = "$0.00";

  [ObservableProperty]
  private string agedPayables30 = "$0.00";

  [ObservableProperty]
  private string agedPayablesTotal = "$0.00";

  /// <summary>
  /// Initialised once, when the instance is created, to the local date at that moment in
  /// year-month-day form, such as 2024-03-05.
  /// </summary>
  [ObservableProperty]
  private string agedReportsAsOfDate = DateTime.Today.ToString("yyyy-MM-dd");

  /// <summary>
  /// Holds the enum member's name as text rather than the enum value, starting at
  /// CurrentPageFilter.
  /// </summary>
  [ObservableProperty]
  private string selectedDocumentAttachmentExportType = DocumentAttachmentExportType.CurrentPageFilter.ToString();

  /// <summary>
  /// These filter texts start empty.
  /// </summary>
  [ObservableProperty]
  private string documentAttachmentExportDateFrom = string.Empty;

  [ObservableProperty]
  private string documentAttachmentExportDateTo = string.Empty;

  [ObservableProperty]
  private string documentAttachmentExportContactSearch = string.Empty;

  /// <summary>
  /// The two summaries describe the metadata export and the local file download separately, each
  /// with its own "not run" text.
  /// </summary>
  [ObservableProperty]
  private string documentAttachmentExportSummary = "Live CDS metadata export not run yet.";

  [ObservableProperty]
  private string documentAttachmentExportLocalSummary = "Local attachment files not downloaded yet.";

  [ObservableProperty]
  private string profitAndLossSummary = "Profit and Loss not generated yet.";

  [ObservableProperty]
  private string profitAndLossRevenue = "$0.00";

  [ObservableProperty]
  private string profitAndLossExpenses = "$0.00";

  [ObservableProperty]
  private string profitAndLossNetProfit = "$0.00";

  [ObservableProperty]
  private string profitAndLossRevenueAccountCount = "0";

  [ObservableProperty]
  private string profitAndLossExpenseAccountCount = "0";

  [ObservableProperty]
  private string profitAndLossDateFrom = string.Empty;

  [ObservableProperty]
  private string profitAndLossDateTo = string.Empty;

  /// <summary>
  /// The source type is also kept as an enum name string, defaulting to UploadedBalanceArtifacts.
  /// </summary>
  [ObservableProperty]
  private string selectedProfitAndLossSourceType = ProfitAndLossSourceType.UploadedBalanceArtifacts.ToString();

  [ObservableProperty]
  private bool showProfitAndLossMonthlyBreakdown;

  [ObservableProperty]
  private string profitAndLossMonthlySummary = "No monthly breakdown generated yet.";

  /// <summary>
  /// Both this and the monthly breakdown flag start false.
  /// </summary>
  [ObservableProperty]
  private bool compareProfitAndLossPeriods;

  [ObservableProperty]
  private string profitAndLossCompareDateFrom = string.Empty;

  [ObservableProperty]
  private string profitAndLossCompareDateTo = string.Empty;

  [ObservableProperty]
  private string profitAndLossCompareRevenue = "$0.00";

  [ObservableProperty]
  private string profitAndLossCompareExpenses = "$0.00";

  [ObservableProperty]
  private string profitAndLossCompareNetProfit = "$0.00";

  /// <summary>
  /// The variance texts, like the comparison totals, start at "$0.00".
  /// </summary>
  [ObservableProperty]
  private string profitAndLossRevenueVariance = "$0.00";

  [ObservableProperty]
  private string profitAndLossExpensesVariance = "$0.00";

  [ObservableProperty]
  private string profitAndLossNetProfitVariance = "$0.00";
}
