/*
 * Positional record that bundles the settings for a profit and loss spreadsheet export, including
 * period A and B bounds.
 */
namespace GardeVo.QuareVik.App.Services;

public sealed record ProfitAndLossXlsxExportOptions(
    string PeriodAFrom,
    string PeriodATo,
    string SourceType,
    bool IncludeMonthly,
    bool IncludeCompare,
    string PeriodBFrom,
    string PeriodBTo);
