/*
 * Pairs a reversal finding with its label, review text and suppressed flag.
 */
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed record ReversalListItem(
    ReversalFinding Finding,
    string Label,
    string Review,
    bool Suppressed);
