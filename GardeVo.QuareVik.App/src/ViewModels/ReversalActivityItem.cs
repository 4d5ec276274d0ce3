/*
 * Pairs a reversal activity from the reports library with its display label.
 */
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed record ReversalActivityItem(ReversalActivity Activity, string Label);
