using System.Collections.Generic;

namespace GardeVo.QuareVik.Reports;

/// <summary>
///     Represents evidence of reversals, with a summary and the related activities.
/// </summary>
public sealed record ReversalEvidence(
    string Summary,
    IReadOnlyList<ReversalActivity> Activities);
