using System;

namespace GardeVo.QuareVik.Reports;

/// <summary>
///     Describes a single reversal-related activity on a report section row.
/// </summary>
public sealed record ReversalActivity(
    string Section,
    int RowIndex,
    string Action,
    DateTimeOffset Timestamp,
    string User,
    string Evidence);
