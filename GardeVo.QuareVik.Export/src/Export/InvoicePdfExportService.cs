/*
 * Renders one invoice row as a simple PDF: organisation header, an invoice or bill title, a
 * contact block, invoice fields, line items, totals and a footer note. Organisation details come
 * from the first OrganisationDetails row, and the contact comes from a Contacts row matched by id,
 * both found in reportData. Line items are read from a JSON array held in the InvoiceLineItems
 * column. Every field is fetched through Value, which turns missing or blank entries into empty
 * strings. Name, email, phone and tax number are masked unless showPii is set.
 */
using System.Globalization;
using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Export;

public sealed class InvoicePdfExportService
{
    private const string MaskedValue = "******";

    public Task ExportAsync(
        ReportData reportData,
        IReadOnlyDictionary<string, string> invoice,
        Stream destination,
        bool showPii,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reportData);
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(destination);
        cancellationToken.ThrowIfCancellationRequested();

        // With no OrganisationDetails table, or a table with no rows, an empty map is used
        // instead, so every later organisation lookup yields "" and the labels fall back.
        IReadOnlyDictionary<string, string> org = reportData.Tables.TryGetValue("OrganisationDetails", out var orgTable)
            ? orgTable.Rows.FirstOrDefault() ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();
        var contact = ResolveContact(reportData, Value(invoice, "ContactId", "ContactID"));
        // Priority is the invoice's own currency, then the organisation's base currency, then the
        // literal AUD.
        var currency = FirstNonEmpty(
            Value(invoice, "CurrencyCode"),
            Value(org, "BaseCurrency"),
            "AUD");
        // Only an ACCPAY type (any case) switches the headings to BILL and Supplier; every other
        // type, blank included, prints TAX INVOICE and Customer.
        var bill = string.Equals(Value(invoice, "Type"), "ACCPAY", StringComparison.OrdinalIgnoreCase);

        var pdf = new SimplePdfDocument();
        pdf.AddLine(OrganisationName(org), 18, bold: true);
        if (!string.IsNullOrWhiteSpace(Value(org, "TaxNumber")))
        {
            // The country code must match exactly, so "nz" falls through to the generic label.
            var taxLabel = Value(org, "CountryCode") switch
            {
                "NZ" => "GST Number",
                "AU" => "ABN Number",
                _ => "Tax Number",
            };
            // The label still prints when PII is hidden, and only the number itself is masked.
            pdf.AddLine($"{taxLabel}: {(showPii ? Value(org, "TaxNumber") : MaskedValue)}", 9);
        }

        if (!string.IsNullOrWhiteSpace(Value(org, "CountryCode")))
        {
            pdf.AddLine($"Country: {Value(org, "CountryCode")}", 9);
        }

        if (!string.IsNullOrWhiteSpace(Value(org, "BaseCurrency")))
        {
            pdf.AddLine($"Currency: {Value(org, "BaseCurrency")}", 9);
        }

        pdf.AddGap(10);

        pdf.AddLine(bill ? "BILL" : "TAX INVOICE", 22, bold: true);
        pdf.AddGap(4);

        pdf.AddLine(bill ? "Supplier" : "Customer", 11, bold: true);
        if (contact is null)
        {
            pdf.AddLine("N/A", 10);
        }
        else
        {
            // The name line is always printed, while email and phone lines are added only when
            // they have a value.
            pdf.AddLine(showPii ? Value(contact, "Name") : MaskedValue, 10);
            if (!string.IsNullOrWhiteSpace(Value(contact, "EmailAddress")))
            {
                pdf.AddLine(showPii ? Value(contact, "EmailAddress") : MaskedValue, 10);
            }

            if (!string.IsNullOrWhiteSpace(Value(contact, "ContactNumber")))
            {
                pdf.AddLine(showPii ? Value(contact, "ContactNumber") : MaskedValue, 10);
            }
        }

        pdf.AddGap(8);
        // Falls back through InvoiceNumber, XeroId and Id, then the literal unknown.
        pdf.AddLine($"Invoice #: {FirstNonEmpty(Value(invoice, "InvoiceNumber"), Value(invoice, "XeroId"), Value(invoice, "Id"), "unknown")}", 10, bold: true);
        pdf.AddLine($"Date: {FormatDate(Value(invoice, "Date"))}", 9);
        pdf.AddLine($"Due Date: {FormatDate(Value(invoice, "DueDate"))}", 9);
        pdf.AddLine($"Status: {FirstNonEmpty(Value(invoice, "Status"), "-")}", 9);
        if (!string.IsNullOrWhiteSpace(Value(invoice, "Reference")))
        {
            pdf.AddLine($"Reference: {Value(invoice, "Reference")}", 9);
        }

        pdf.AddGap(8);
        pdf.AddLine("Line Items", 12, bold: true);
        pdf.AddLine("Description | Qty | Unit Price | Tax | Account | Amount", 8, bold: true);
        foreach (var item in ParseLineItems(Value(invoice, "InvoiceLineItems")))
        {
            var parts = new[]
            {
                FirstNonEmpty(Value(item, "Description"), "-"),
                Value(item, "Quantity"),
                FormatNumber(Value(item, "UnitAmount")),
                FormatNumber(Value(item, "TaxAmount")),
                Value(item, "AccountCode"),
                FormatNumber(Value(item, "LineAmount")),
            };
            // The cells follow the same order as the header line above, and AddWrappedLine breaks
            // long rows.
            pdf.AddWrappedLine(string.Join(" | ", parts), 8, 98);
        }

        // The column is parsed a second time here; a blank, non-array or malformed value gives
        // zero items and so the placeholder line.
        if (ParseLineItems(Value(invoice, "InvoiceLineItems")).Count == 0)
        {
            pdf.AddLine("No line items were included in the source invoice row.", 8);
        }

        pdf.AddGap(8);
        pdf.AddLine("Totals", 12, bold: true);
        AddTotal(pdf, "Subtotal", Value(invoice, "SubTotal"), currency);
        AddTotal(pdf, "Tax", Value(invoice, "TotalTax"), currency);
        AddTotal(pdf, "Total", Value(invoice, "Total"), currency, bold: true);
        // These two lines appear only for a positive amount; Amount Due is shown whenever it is
        // non-blank, even if zero.
        AddConditionalTotal(pdf, "Amount Paid", Value(invoice, "AmountPaid"), currency);
        AddConditionalTotal(pdf, "Amount Credited", Value(invoice, "AmountCredited"), currency);
        if (!string.IsNullOrWhiteSpace(Value(invoice, "AmountDue")))
        {
            AddTotal(pdf, "Amount Due", Value(invoice, "AmountDue"), currency, bold: true);
        }

        pdf.AddGap(12);
        pdf.AddLine("Generated from Xero XML backup by QuareVik Backapp - not an original tax document.", 7, italic: true);
        return pdf.WriteAsync(destination, cancellationToken);
    }

    /// <summary>
    /// Returns null when the id is blank, when there is no Contacts table, or when no row matches.
    /// The id is compared ordinally against XeroId, Id and ContactID, and the first match wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ResolveContact(ReportData reportData, string contactId)
    {
        if (string.IsNullOrWhiteSpace(contactId) || !reportData.Tables.TryGetValue("Contacts", out var contacts))
        {
            return null;
        }

        return contacts.Rows.FirstOrDefault(contact =>
            string.Equals(Value(contact, "XeroId"), contactId, StringComparison.Ordinal) ||
            string.Equals(Value(contact, "Id"), contactId, StringComparison.Ordinal) ||
            string.Equals(Value(contact, "ContactID"), contactId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Turns a JSON array of objects into string maps. A root that is not an array gives an empty
    /// list, elements that are not objects are skipped, and malformed JSON is caught and also gives
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseLineItems(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            var rows = new List<IReadOnlyDictionary<string, string>>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var property in item.EnumerateObject())
                {
                    // Numbers keep their raw text, so 12.50 stays "12.50". JSON null becomes "",
                    // and nested objects or arrays are kept as raw JSON text.
                    row[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString() ?? "",
                        JsonValueKind.Number => property.Value.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        JsonValueKind.Null => "",
                        _ => property.Value.GetRawText(),
                    };
                }

                rows.Add(row);
            }

            return rows;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static void AddConditionalTotal(SimplePdfDocument pdf, string label, string value, string currency)
    {
        // Zero, negative or unparsable amounts are left out, so "0.00" adds no line.
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) && amount > 0)
        {
            AddTotal(pdf, label, value, currency);
        }
    }

    private static void AddTotal(SimplePdfDocument pdf, string label, string value, string currency, bool bold = false)
    {
        // Gives two decimals after the currency, so "1234.5" with AUD prints "AUD 1234.50".
        // Unparsable input prints "-".
        var formatted = decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount)
            ? $"{currency} {amount:0.00}"
            : "-";
        pdf.AddLine($"{label}: {formatted}", bold ? 10 : 9, bold: bold);
    }

    private static string OrganisationName(IReadOnlyDictionary<string, string> org) =>
        FirstNonEmpty(Value(org, "LegalName"), Value(org, "XeroOrganisationName"), "Organisation");

    private static string FormatDate(string value)
    {
        // Text without an offset is taken as UTC. Unparsable text is printed as given, or as "-"
        // when blank.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
        {
            return FirstNonEmpty(value, "-");
        }

        // Uses the en-AU short date pattern, which puts the day first.
        return date.ToString("d", CultureInfo.GetCultureInfo("en-AU"));
    }

    private static string FormatNumber(string value)
    {
        // Unparsable text, blank included, is returned unchanged; parsed values print with two
        // decimals in invariant culture.
        if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
        {
            return value;
        }

        return number.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keys act as aliases tried in order, for example ContactId before ContactID. Whitespace-only
    /// values are skipped, and "" is returned when no key has a value.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> row, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (row.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    /// <summary>
    /// Callers put a literal fallback last, so "" is returned only when every argument is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
}
