using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Immutable result of a chain fracture scan: documents that have been
/// modified after being reconciled in the bank account.
/// </summary>
/// <param name="Total">Total number of fracture events found.</param>
/// <param name="Fractures">The fracture events.</param>
/// <param name="Counts">Fracture count broken down by document type.</param>
/// <param name="HasInvoices">Whether an Invoice report is available.</param>
/// <param name="HasPayments">Whether a Payment report is available.</param>
/// <param name="HasCreditNotes">Whether a Credit Note report is available.</param>
/// <param name="HasJournals">Whether a Journal report is available.</param>
public sealed record ChainFractureReport(
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("fractures")] IReadOnlyList<ChainFracture> Fractures,
    [property: JsonPropertyName("counts")] IReadOnlyDictionary<string, int> Counts,
    [property: JsonPropertyName("hasInvoices")] bool HasInvoices,
    [property: JsonPropertyName("hasPayments")] bool HasPayments,
    [property: JsonPropertyName("hasCreditNotes")] bool HasCreditNotes,
    [property: JsonPropertyName("hasJournals")] bool HasJournals);

/// <summary>
/// A single document whose change history shows it was modified after reconciliation.
/// </summary>
/// <param name="Type">Machine key: Invoice, Payment, CreditNote, Journal.</param>
/// <param name="TypeLabel">Human-readable label.</param>
/// <param name="Section">Document group label (e.g. "Sales Invoices").</param>
/// <param name="SourceTable">Source table designation.</param>
/// <param name="RowIndex">Row index inside the source table.</param>
/// <param name="DocumentNumber">Invoice/payment/transaction number.</param>
/// <param name="ContactName">Contact (account) name.</param>
/// <param name="Amount">Document amount.</param>
/// <param name="Date">Document date from the source report.</param>
/// <param name="Status">Document status.</param>
/// <param name="Description">Human-readable fracture description.</param>
/// <param name="NearbyJournals">Journals dated near the affected document, or empty.</param>
public sealed record ChainFracture(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("typeLabel")] string TypeLabel,
    [property: JsonPropertyName("section")] string Section,
    [property: JsonPropertyName("sourceTable")] string SourceTable,
    [property: JsonPropertyName("rowIndex")] int RowIndex,
    [property: JsonPropertyName("documentNumber")] string DocumentNumber,
    [property: JsonPropertyName("contactName")] string ContactName,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("nearbyJournals")] IReadOnlyList<NearbyJournal> NearbyJournals);

/// <summary>A journal entry dated near the affected document.</summary>
/// <param name="Id">Journal identifier.</param>
/// <param name="RowIndex">Row index in the journal table.</param>
/// <param name="Date">Journal date.</param>
/// <param name="SourceType">Journal source type.</param>
/// <param name="Reference">Journal reference.</param>
/// <param name="Narration">Journal narration.</param>
/// <param name="NetAmount">Net amount, if known.</param>
/// <param name="ContactName">Contact name of the journal.</param>
/// <param name="DayGap">Days between journal date and the fracture document date.</param>
public sealed record NearbyJournal(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("rowIndex")] int RowIndex,
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("sourceType")] string SourceType,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("narration")] string Narration,
    [property: JsonPropertyName("netAmount")] decimal? NetAmount,
    [property: JsonPropertyName("contactName")] string ContactName,
    [property: JsonPropertyName("dayGap")] int DayGap);
