/*
 * Turns tracking usage groups and their line items into display rows. A group copies its option,
 * category and total, counts its items, and wraps each item. Its expand state is observable. Item
 * fields that are blank become "-", and amounts and counts use invariant formatting so separators
 * do not depend on the user's culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class TrackingUsageGroupViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isExpanded;

    public TrackingUsageGroupViewModel(TrackingUsageGroup group)
    {
        OptionId = group.OptionId;
        OptionName = group.OptionName;
        CategoryName = group.CategoryName;
        // The count is fixed from the items at construction and is not recounted later.
        LineItemCount = group.Items.Count;
        Amount = group.Amount;
        Items = group.Items.Select(item => new TrackingUsageLineItemViewModel(item)).ToList();
    }

    public string OptionId { get; }

    public string OptionName { get; }

    public string CategoryName { get; }

    public int LineItemCount { get; }

    public string LineItemCountLabel => LineItemCount.ToString("N0", CultureInfo.InvariantCulture);

    public decimal Amount { get; }

    /// <summary>
    /// With invariant N2, 1234.5 shows as "1,234.50".
    /// </summary>
    public string AmountLabel => Amount.ToString("N2", CultureInfo.InvariantCulture);

    public IReadOnlyList<TrackingUsageLineItemViewModel> Items { get; }

    /// <summary>
    /// Only these exact category names produce a review hint. Any other name yields an empty
    /// string, which makes HasReviewLabel false.
    /// </summary>
    public string ReviewLabel => CategoryName switch
    {
        "Unmapped" => "Review unmapped option",
        "Ambiguous" => "Review ambiguous category",
        "Inconsistent" => "Review inconsistent names",
        _ => ""
    };

    public bool HasReviewLabel => !string.IsNullOrWhiteSpace(ReviewLabel);
}

public sealed class TrackingUsageLineItemViewModel
{
    public TrackingUsageLineItemViewModel(TrackingLineItem item)
    {
        Section = item.Section;
        RowIndex = item.RowIndex;
        ParentLabel = string.IsNullOrWhiteSpace(item.ParentLabel) ? "-" : item.ParentLabel;
        Date = string.IsNullOrWhiteSpace(item.Date) ? "-" : item.Date;
        Description = string.IsNullOrWhiteSpace(item.Description) ? "-" : item.Description;
        AccountCode = item.AccountCode;
        AccountName = item.AccountName;
        // No code gives "-" even when a name exists. A code alone shows as the code, and both show
        // as "code - name".
        AccountLabel = string.IsNullOrWhiteSpace(AccountCode)
            ? "-"
            : string.IsNullOrWhiteSpace(AccountName)
                ? AccountCode
                : $"{AccountCode} - {AccountName}";
        LineAmount = item.LineAmount;
        TrackingLabel = BuildTrackingLabel(item);
    }

    public string Section { get; }

    public int RowIndex { get; }

    public string ParentLabel { get; }

    public string Date { get; }

    public string Description { get; }

    public string AccountCode { get; }

    public string AccountName { get; }

    public string AccountLabel { get; }

    public decimal LineAmount { get; }

    public string AmountLabel => LineAmount.ToString("N2", CultureInfo.InvariantCulture);

    public string TrackingLabel { get; }

    /// <summary>
    /// Each non-blank option id other than "0" adds a "name / id" part, and the parts are joined
    /// with "; ". For example, Option1Id "17" with a blank name and Option2Id "0" give "(unnamed) /
    /// 17". When both ids are skipped, the result is "-".
    /// </summary>
    private static string BuildTrackingLabel(TrackingLineItem item)
    {
        var parts = new List<string>();
        // An id of "0" is treated the same as no option.
        if (!string.IsNullOrWhiteSpace(item.Option1Id) && item.Option1Id != "0")
        {
            parts.Add($"{FallbackName(item.Option1Name)} / {item.Option1Id}");
        }

        if (!string.IsNullOrWhiteSpace(item.Option2Id) && item.Option2Id != "0")
        {
            parts.Add($"{FallbackName(item.Option2Name)} / {item.Option2Id}");
        }

        return parts.Count > 0 ? string.Join("; ", parts) : "-";
    }

    private static string FallbackName(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "(unnamed)" : value;
    }
}
