using System.Collections.Generic;

namespace GardeVo.QuareVik.App.Services;

/// <summary>A single back-dated finding with its deadline, risk score and the field diff.</summary>
public sealed record BackDatedFlag(
    string Section,
    int RowIndex,
    string RecordId,
    string Identifier,
    string ContactName,
    decimal Amount,
    string Status,
    string TransactionDate,
    string UpdatedDate,
    int GapDays,
    string DeadlineLabel,
    string? DeadlineDate,
    string? DeadlineKind,
    string Reason,
    string ReasonLabel,
    int RiskScore,
    string RiskBand,
    string Detail,
    IReadOnlyList<BackDatedFieldDiff> Diff);

/// <summary>One field-by-field before/after line for the back-dated diff view.</summary>
public sealed record BackDatedFieldDiff(string Field, string Before, string After);
