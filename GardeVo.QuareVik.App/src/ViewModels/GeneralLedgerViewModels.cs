/*
 * Wraps the ledger account, ledger entry and GL exception records from the services layer in
 * display view models. Each copies its values once at construction, so later changes to the source
 * records are not reflected. Amounts are formatted with invariant-culture N2, and blank dates or
 * descriptions are shown as "-". Only the account's expand flag can change after construction; it
 * raises change notifications so the entries list can be shown or hidden.
 */
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class GeneralLedgerAccountViewModel : ObservableObject
{
    public GeneralLedgerAccountViewModel(GeneralLedgerAccount account)
    {
        Code = account.Code;
        Name = account.Name;
        Type = account.Type;
        AccountClass = account.AccountClass;
        TotalDebits = account.TotalDebits;
        TotalCredits = account.TotalCredits;
        ClosingBalance = account.ClosingBalance;
        // Entry view models are built eagerly, one per source entry, and EntryCount comes from the
        // same source list, so the two always agree.
        Entries = account.Entries.Select(entry => new GeneralLedgerEntryViewModel(entry)).ToList();
        EntryCount = account.Entries.Count;
    }

    public string Code { get; }
    public string Name { get; }
    public string Type { get; }
    public string AccountClass { get; }
    public decimal TotalDebits { get; }
    /// <summary>
    /// Invariant culture keeps the grouping and decimal marks fixed whatever the user's locale:
    /// 1234.5 becomes "1,234.50".
    /// </summary>
    public string TotalDebitsLabel => TotalDebits.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    public decimal TotalCredits { get; }
    public string TotalCreditsLabel => TotalCredits.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    public decimal ClosingBalance { get; }
    public string ClosingBalanceLabel => ClosingBalance.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    public int EntryCount { get; }
    public string EntryCountLabel => EntryCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    public IReadOnlyList<GeneralLedgerEntryViewModel> Entries { get; }

    /// <summary>
    /// The toolkit source generator produces the public IsExpanded property, which raises
    /// PropertyChanged when it is set; the UI toggles it to expand a row.
    /// </summary>
    [ObservableProperty]
    private bool isExpanded;
}

public sealed class GeneralLedgerEntryViewModel
{
    public GeneralLedgerEntryViewModel(GeneralLedgerEntry entry)
    {
        JournalNumber = entry.JournalNumber;
        // Empty or whitespace-only dates become "-" so the column never shows a blank cell.
        JournalDate = string.IsNullOrWhiteSpace(entry.JournalDate) ? "-" : entry.JournalDate;
        SourceType = entry.SourceType;
        Reference = entry.Reference;
        Description = string.IsNullOrWhiteSpace(entry.Description) ? "-" : entry.Description;
        Debit = entry.Debit;
        Credit = entry.Credit;
        NetAmount = entry.NetAmount;
        SourceSection = entry.SourceSection;
        RowIndex = entry.RowIndex;
    }

    public string JournalNumber { get; }
    public string JournalDate { get; }
    public string SourceType { get; }
    public string Reference { get; }
    public string Description { get; }
    public decimal Debit { get; }
    /// <summary>
    /// Zero or negative debits show as blank, so each row shows a value only in the column that
    /// carries an amount; Debit 0 with Credit 50 gives "" and "50.00".
    /// </summary>
    public string DebitLabel => Debit > 0 ? Debit.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : "";
    public decimal Credit { get; }
    public string CreditLabel => Credit > 0 ? Credit.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : "";
    public decimal NetAmount { get; }
    public string NetAmountLabel => NetAmount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    public string SourceSection { get; }
    public int RowIndex { get; }
}

public sealed class GlExceptionRowViewModel
{
    public GlExceptionRowViewModel(GlExceptionRow row)
    {
        JournalNumber = row.JournalNumber;
        JournalDate = string.IsNullOrWhiteSpace(row.JournalDate) ? "-" : row.JournalDate;
        AccountCode = row.AccountCode;
        AccountName = row.AccountName;
        Description = string.IsNullOrWhiteSpace(row.Description) ? "-" : row.Description;
        Reference = row.Reference;
        SourceType = row.SourceType;
        Amount = row.Amount;
        // Each exception type code is swapped for its label from GlExceptionService.TypeInfos, and
        // the labels are joined with "; "; a code with no matching entry is shown as the raw code.
        ExceptionTypes = string.Join("; ", row.ExceptionTypes.Select(LabelFor));
        Severity = row.Severity;
        SourceSection = row.SourceSection;
        RowIndex = row.RowIndex;
    }

    public string JournalNumber { get; }
    public string JournalDate { get; }
    public string AccountCode { get; }
    public string AccountName { get; }
    /// <summary>
    /// Trim removes the joining space when the code or the name is empty, so an account with code
    /// "4000" and no name shows "4000".
    /// </summary>
    public string AccountLabel => (AccountCode + " " + AccountName).Trim();
    public string Description { get; }
    public string Reference { get; }
    public string SourceType { get; }
    public decimal Amount { get; }
    /// <summary>
    /// The sign becomes a suffix: -250 gives "250.00 Cr", 250 gives "250.00 Dr", and zero gives
    /// "0.00 Dr".
    /// </summary>
    public string AmountLabel => Math.Abs(Amount).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
        + " " + (Amount < 0 ? "Cr" : "Dr");
    public string ExceptionTypes { get; }
    public string Severity { get; }
    /// <summary>
    /// ToTitleCase turns "high" into "High"; a word already written in capitals, such as "HIGH", is
    /// left as it is.
    /// </summary>
    public string SeverityLabel => System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Severity);
    public string SourceSection { get; }
    public int RowIndex { get; }

    /// <summary>
    /// Does a linear search of TypeInfos for each code on each row, and returns the first entry
    /// whose Type matches exactly.
    /// </summary>
    private static string LabelFor(string type)
        => GlExceptionService.TypeInfos.FirstOrDefault(info => info.Type == type)?.Label ?? type;
}
