/*
 * Turns a stored record version, together with the version before it, into history-list text: a
 * title-cased change label, a comma-joined list of changed fields and a per-field before/after
 * diff. The diff is built once in the constructor from the two versions' Data maps. It covers only
 * the fields that the newer version names as changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class RecordVersionHistoryViewModel
{
    public RecordVersionHistoryViewModel(RecordVersion version, RecordVersion? previous)
    {
        Snapshot = version.Snapshot;
        ChangeType = version.ChangeType;
        // Hyphens become spaces before invariant-culture title casing, so "status-changed" becomes
        // "Status Changed". ToTitleCase leaves words that are already all upper case as they are.
        ChangeLabel = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(version.ChangeType.Replace('-', ' '));
        ChangedFields = version.ChangedFields.Count == 0 ? "-" : string.Join(", ", version.ChangedFields);
        Diff = BuildDiff(version, previous);
    }

    public string Snapshot { get; }
    public string ChangeType { get; }
    public string ChangeLabel { get; }
    public string ChangedFields { get; }
    public IReadOnlyList<RecordVersionFieldDiffViewModel> Diff { get; }
    public bool HasDiff => Diff.Count > 0;
    /// <summary>
    /// Names at most the first three fields: five changes a to e give "5 fields changed: a, b, c".
    /// </summary>
    public string DiffSummary => Diff.Count switch
    {
        0 => "No field-level changes recorded",
        1 => "1 field changed: " + Diff[0].Field,
        _ => $"{Diff.Count:N0} fields changed: {string.Join(", ", Diff.Take(3).Select(item => item.Field))}"
    };

    private static IReadOnlyList<RecordVersionFieldDiffViewModel> BuildDiff(RecordVersion version, RecordVersion? previous)
    {
        // A version with no previous one yields no diff even when ChangedFields is non-empty.
        // DiffSummary then reports no field-level changes while ChangedFields still lists them.
        if (previous is null || version.ChangedFields.Count == 0)
        {
            return Array.Empty<RecordVersionFieldDiffViewModel>();
        }

        // Entries follow the order of ChangedFields and keep duplicates. A field missing from
        // either Data map shows as "", so a newly added field reads as "" -> value.
        return version.ChangedFields
            .Select(field => new RecordVersionFieldDiffViewModel(
                field,
                previous.Data.TryGetValue(field, out var before) ? before : "",
                version.Data.TryGetValue(field, out var after) ? after : ""))
            .ToList();
    }
}

public sealed class RecordVersionFieldDiffViewModel
{
    public RecordVersionFieldDiffViewModel(string field, string before, string after)
    {
        Field = field;
        Before = before;
        After = after;
    }

    public string Field { get; }
    public string Before { get; }
    public string After { get; }
    public string Summary => $"{Field}: {Before} -> {After}";
}
