/*
 * Turns one NearbyJournal into fixed display values. Blank dates, references and narrations become
 * "-" at construction, while SourceType and ContactName stay nullable. The amount label shows two
 * decimals in the invariant culture, so 1234.5 gives "1,234.50", and a missing amount shows "-".
 */
using System.Globalization;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed class NearbyJournalViewModel
{
    public NearbyJournalViewModel(NearbyJournal journal)
    {
        Id = journal.Id;
        RowIndex = journal.RowIndex;
        Date = string.IsNullOrWhiteSpace(journal.Date) ? "-" : journal.Date;
        SourceType = journal.SourceType;
        Reference = string.IsNullOrWhiteSpace(journal.Reference) ? "-" : journal.Reference;
        Narration = string.IsNullOrWhiteSpace(journal.Narration) ? "-" : journal.Narration;
        NetAmount = journal.NetAmount;
        ContactName = journal.ContactName;
        DayGap = journal.DayGap;
    }

    public string Id { get; }
    public int RowIndex { get; }
    public string Date { get; }
    public string? SourceType { get; }
    public string Reference { get; }
    public string Narration { get; }
    public decimal? NetAmount { get; }
    public string AmountLabel => NetAmount is null
        ? "-"
        : NetAmount.Value.ToString("N2", CultureInfo.InvariantCulture);
    public string? ContactName { get; }
    public int DayGap { get; }
    /// <summary>
    /// Zero gives "same day". Any other value, negatives included, gets a "d" suffix with
    /// current-culture grouping, so 3 gives "3d" and -2 gives "-2d".
    /// </summary>
    public string GapLabel => DayGap == 0 ? "same day" : $"{DayGap:N0}d";
}
