using System.Collections.Generic;

namespace GardeVo.QuareVik.App.Services;

/// <summary>Aggregated tracking-option usage across every line, grouped by option, with overall totals.</summary>
public sealed record TrackingUsageReport(
    IReadOnlyList<TrackingUsageGroup> Groups,
    int TotalGroups,
    int TotalSlots,
    decimal TotalAmount,
    IReadOnlyDictionary<string, int> CategoryCounts,
    int TrackedLineItems);

/// <summary>One distinct tracking option (by Xero OptionID) with usage stats and the lines it appears on.</summary>
public sealed record TrackingUsageGroup(
    string? OptionId,
    string OptionName,
    string CategoryName,
    IReadOnlyList<string> ObservedNames,
    IReadOnlyList<TrackingLineItem> Items,
    decimal Amount);

/// <summary>Catalog-side metadata for a tracking category, used to resolve OptionIDs to canonical names.</summary>
public sealed record TrackingCategoryMeta(
    string Id,
    string XeroId,
    string Name,
    string Status,
    IReadOnlyList<TrackingOptionMeta> Options);

/// <summary>Catalog-side metadata for one tracking option within a category.</summary>
public sealed record TrackingOptionMeta(string Name, string XeroId, string Status);

/// <summary>A single usage row (a line item with a specific Option 1/2 assignment).</summary>
public sealed record TrackingLineItem(
    string Section,
    int RowIndex,
    string ParentLabel,
    string Date,
    string Description,
    string AccountCode,
    string AccountName,
    decimal LineAmount,
    string Option1Id,
    string Option1Name,
    string Option2Id,
    string Option2Name);
