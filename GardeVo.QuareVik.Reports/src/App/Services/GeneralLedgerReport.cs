/*
 * Immutable records that shape a general ledger report: accounts, each with its own entries and
 * decimal sums, plus a totals record and a string-keyed count map. They hold data only and compute
 * nothing.
 */
using System;
using System.Collections.Generic;

namespace GardeVo.QuareVik.App.Services
{
    public sealed record GeneralLedgerReport(
        IReadOnlyList<GeneralLedgerAccount> Accounts,
        GeneralLedgerTotals Totals,
        IReadOnlyDictionary<string, int> TypeCounts);

    public sealed record GeneralLedgerAccount(
        string Code,
        string Name,
        string Type,
        string AccountClass,
        IReadOnlyList<GeneralLedgerEntry> Entries,
        decimal TotalDebits,
        decimal TotalCredits,
        decimal ClosingBalance);

    /// <summary>
    /// Debit, Credit, NetAmount and TaxAmount are separate fields, and the record enforces no
    /// relation among them.
    /// </summary>
    public sealed record GeneralLedgerEntry(
        string JournalNumber,
        string JournalDate,
        string SourceType,
        string Reference,
        string Description,
        decimal Debit,
        decimal Credit,
        decimal NetAmount,
        decimal TaxAmount,
        string TaxType,
        string SourceSection,
        int RowIndex);

    public sealed record GeneralLedgerTotals(
        int Accounts,
        decimal Debits,
        decimal Credits,
        int Entries);
}
