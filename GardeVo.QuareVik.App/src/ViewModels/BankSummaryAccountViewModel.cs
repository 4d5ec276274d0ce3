/*
 * Holds one bank account's totals as decimals and as invariant-culture display strings, built once
 * in the constructor. The Label and Text properties are pairs that return the same strings. None
 * of the values can change after construction.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// One bank account of the bank summary. Amounts are formatted once with two decimals; the
/// contributing records feed the drill-down.
/// </summary>
public sealed class BankSummaryAccountViewModel
{
    public BankSummaryAccountViewModel(
        string accountName,
        string accountCode,
        string accountId,
        decimal received,
        decimal spent,
        decimal net,
        int transactionCount,
        IReadOnlyList<IReadOnlyDictionary<string, string>> contributingRecords)
    {
        AccountName = accountName;
        AccountCode = accountCode;
        AccountId = accountId;
        Received = received;
        Spent = spent;
        // Net is stored as passed, not computed as received minus spent.
        Net = net;
        TransactionCount = transactionCount;
        // Kept by reference, not copied, so the drill-down reflects the caller's list.
        ContributingRecords = contributingRecords;
        // N2 example: 15000 becomes "15,000.00", and -250.5 becomes "-250.50".
        ReceivedText = received.ToString("N2", CultureInfo.InvariantCulture);
        SpentText = spent.ToString("N2", CultureInfo.InvariantCulture);
        NetLabel = net.ToString("N2", CultureInfo.InvariantCulture);
        // N0 example: 1200 becomes "1,200".
        TransactionCountLabel = transactionCount.ToString("N0", CultureInfo.InvariantCulture);
    }

    public string AccountName { get; }

    public string AccountCode { get; }

    public string AccountId { get; }

    public decimal Received { get; }

    public decimal Spent { get; }

    public decimal Net { get; }

    public int TransactionCount { get; }

    public IReadOnlyList<IReadOnlyDictionary<string, string>> ContributingRecords { get; }

    public string ReceivedText { get; }

    public string SpentText { get; }

    /// <summary>
    /// ReceivedLabel, SpentLabel, NetText and TransactionCountText each return the very string of
    /// their partner property, so both names always show the same text.
    /// </summary>
    public string ReceivedLabel => ReceivedText;

    public string SpentLabel => SpentText;

    public string NetLabel { get; }

    public string NetText => NetLabel;

    public string TransactionCountLabel { get; }

    public string TransactionCountText => TransactionCountLabel;
}
