/*
 * Wraps a transaction chain and its nodes and missing links for display. Each wrapper copies its
 * source fields once at construction, replaces blank text with "-", and derives labels from the
 * copied values. Amounts and counts use invariant N2 or N0 formatting.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Dates and node labels are defaulted here, but Id, RootLabel and Currency are copied as given.
/// </summary>
public sealed class TransactionChainViewModel
{
    public TransactionChainViewModel(TransactionChain chain)
    {
        Id = chain.Id;
        RootSection = chain.RootSection;
        RootLabel = chain.RootLabel;
        ContactName = chain.ContactName;
        Status = chain.Status;
        ChainType = chain.ChainType;
        // The type label is computed once from the raw type string.
        ChainTypeLabel = LabelForType(chain.ChainType);
        Date = string.IsNullOrWhiteSpace(chain.Date) ? "-" : chain.Date;
        TotalAmount = chain.TotalAmount;
        Currency = chain.Currency;
        Nodes = chain.Nodes.Select(node => new TransactionChainNodeViewModel(node)).ToList();
        Missing = chain.Missing.Select(link => new TransactionMissingLinkViewModel(link)).ToList();
    }

    public string Id { get; }

    public string RootSection { get; }

    public string RootLabel { get; }

    public string ContactName { get; }

    public string ContactLabel => string.IsNullOrWhiteSpace(ContactName) ? "-" : ContactName;

    public string Status { get; }

    /// <summary>
    /// Title-cases the raw status on each read, so "paid" shows as "Paid". Words written entirely
    /// in upper case keep that casing.
    /// </summary>
    public string StatusLabel => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Status);

    public string ChainType { get; }

    public string ChainTypeLabel { get; }

    public string Date { get; }

    public decimal TotalAmount { get; }

    public string TotalAmountLabel => TotalAmount.ToString("N2", CultureInfo.InvariantCulture);

    public string Currency { get; }

    public IReadOnlyList<TransactionChainNodeViewModel> Nodes { get; }

    public IReadOnlyList<TransactionMissingLinkViewModel> Missing { get; }

    public string NodeCountLabel => Nodes.Count.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lists every missing link's description joined by "; ", or a fixed message when there are
    /// none.
    /// </summary>
    public string MissingLabel => Missing.Count == 0
        ? "No missing links"
        : string.Join("; ", Missing.Select(item => item.Description));

    private static string LabelForType(string type)
    {
        // Matching is exact and case-sensitive, so "Sales" or any unknown type falls to "Other".
        return type switch
        {
            "sales" => "Sales",
            "purchases" => "Purchases",
            "bank" => "Bank",
            "manual" => "Manual",
            _ => "Other"
        };
    }
}

/// <summary>
/// Blank label, date and status become "-"; Id is copied without a default.
/// </summary>
public sealed class TransactionChainNodeViewModel
{
    public TransactionChainNodeViewModel(TransactionChainNode node)
    {
        Section = node.Section;
        RowIndex = node.RowIndex;
        Label = string.IsNullOrWhiteSpace(node.Label) ? "-" : node.Label;
        Id = node.Id;
        Date = string.IsNullOrWhiteSpace(node.Date) ? "-" : node.Date;
        Amount = node.Amount;
        Status = string.IsNullOrWhiteSpace(node.Status) ? "-" : node.Status;
    }

    public string Section { get; }

    public int RowIndex { get; }

    public string Label { get; }

    public string Id { get; }

    public string Date { get; }

    public decimal Amount { get; }

    public string AmountLabel => Amount.ToString("N2", CultureInfo.InvariantCulture);

    public string Status { get; }
}

public sealed class TransactionMissingLinkViewModel
{
    public TransactionMissingLinkViewModel(TransactionMissingLink link)
    {
        Section = link.Section;
        Description = link.Description;
        AccountingOnly = link.AccountingOnly;
    }

    public string Section { get; }

    public string Description { get; }

    public bool AccountingOnly { get; }
}
