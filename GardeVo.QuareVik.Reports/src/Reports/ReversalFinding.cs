namespace GardeVo.QuareVik.Reports;

/// <summary>
///     One flagged reversal / duplicate pair or single journal, in the row shape the xlsx report writes.
///     The pair is always ordered <see cref="Original" /> before <see cref="Other" /> or null, so the
///     first occurrence is the one that stays and the second is the flagged twin.
/// </summary>
public sealed record ReversalFinding(
    AuditJournal Original,
    AuditJournal? Other,
    string Category,
    string Reason,
    decimal Turnover,   // magnitude of the arithmetic-offset pair; 0 for every other category
    string Key,
    string Pattern);
