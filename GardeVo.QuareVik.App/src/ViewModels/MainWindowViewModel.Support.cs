using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Helpers the kept partial files call and no version of the view model holds.
/// </summary>
public partial class MainWindowViewModel
{
    private static readonly string[] OrganisationHeaderOrder =
    [
        "XeroOrganisationName", "OrganisationName", "LegalName", "Name", "ShortCode", "OrganisationType",
        "CountryCode", "BaseCurrency", "TaxNumber", "FinancialYearEndDay", "FinancialYearEndMonth", "Timezone"
    ];

    /// <summary>
    /// The base of a suggested export file name: the workspace name made safe for a file, then
    /// the export date.
    /// </summary>
    private string JsonExportFileName(ReportData reportData) =>
        $"{SanitizeFileName(string.IsNullOrWhiteSpace(WorkspaceName) ? "quarevik" : WorkspaceName)}-{DateTimeOffset.UtcNow:yyyy-MM-dd}";

    /// <summary>
    /// The selected invoice as structured JSON: its fields as shown (PII masked unless visible)
    /// and its line items read from their JSON cell.
    /// </summary>
    private JsonObject BuildInvoiceDataPayload(IReadOnlyDictionary<string, string> row)
    {
        var piiColumns = CurrentReportData.Tables.TryGetValue("Invoices", out var invoices)
            ? invoices.PiiColumns.ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        var fields = new JsonObject();
        JsonNode? lineItems = null;
        foreach (var (header, value) in row)
        {
            if (header.EndsWith("LineItems", StringComparison.Ordinal))
            {
                lineItems = string.IsNullOrWhiteSpace(value) ? null : JsonNode.Parse(value);
                continue;
            }

            fields[header] = FormatCell(row, header, piiColumns);
        }

        return new JsonObject
        {
            ["exportedAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["piiVisible"] = IsPiiVisible,
            ["invoice"] = fields,
            ["lineItems"] = lineItems ?? new JsonArray()
        };
    }

    /// <summary>
    /// The organisation's identifying fields first, in a fixed order, then the rest as exported.
    /// </summary>
    private static IEnumerable<string> PreferredOrganisationHeaders(IReadOnlyList<string> headers) =>
        OrganisationHeaderOrder.Where(headers.Contains).Concat(headers.Where(header => !OrganisationHeaderOrder.Contains(header)));

    private static IEnumerable<HelpInstructionSectionViewModel> BuildTechnicalNoteSections() =>
    [
        new("Encrypted workspaces",
            "Each workspace is one SQLite file encrypted with SQLite3 Multiple Ciphers; its random key sits beside it in workspace.key.",
            ["Report data, metadata and settings are rows of one key/value table.", "A wrong key is refused when the workspace opens."]),
        new("Imports",
            "Xero XML backups, batches of snapshots and one-file-per-section CSV or XML folders become the same report tables.",
            ["Nested lists are kept as JSON text in one cell.", "A batch keeps a timeline of each record's versions."]),
        new("Reports and search",
            "Every report is computed on this computer from the loaded tables; nothing is sent anywhere.",
            ["Columns holding personal information are masked until PII is shown."]),
        new("Exports",
            "CSV, PDF, XLSX, evidence ZIPs, protected packages and standalone HTML files are written from the same tables.",
            ["Protected packages and protected HTML are encrypted with a passphrase (PBKDF2, AES-GCM)."])
    ];

    private string BuildFeedbackMailtoUri() =>
        $"mailto:{FeedbackEmailAddress}?subject={Uri.EscapeDataString($"QuareVik feedback ({VersionLabel})")}&body={Uri.EscapeDataString(BuildFeedbackDiagnosticSummary())}";

    /// <summary>
    /// What support needs to place a report: version, platform and the loaded workspace's size,
    /// never its data.
    /// </summary>
    private string BuildFeedbackDiagnosticSummary()
    {
        var summary = new StringBuilder();
        summary.AppendLine(CultureInfo.InvariantCulture, $"Version: {VersionLabel}");
        summary.AppendLine(CultureInfo.InvariantCulture, $"OS: {Environment.OSVersion} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        summary.AppendLine(CultureInfo.InvariantCulture, $".NET: {Environment.Version}");
        summary.AppendLine(CultureInfo.InvariantCulture, $"Workspace: {CurrentReportData.TableCount:N0} tables, {CurrentReportData.TotalRows:N0} rows");
        return summary.ToString();
    }
}
