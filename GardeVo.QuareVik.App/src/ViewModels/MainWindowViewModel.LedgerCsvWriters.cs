/*
 * Turns the general ledger, GL exception and narrative timeline reports into CSV files saved
 * through a desktop save picker. Each export runs in the same order: permission check, picker
 * check, build the report and stop if it is empty, ask for a destination, map each report row to a
 * dictionary keyed by header text, then pass headers, rows and the PII flag to the shared CSV
 * export service. Every path except a failed permission check sets StatusMessage here, so the user
 * sees why an export stopped or how many rows were written.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    private async Task ExportGeneralLedgerToCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "General Ledger CSV export"))
        {
            return;
        }

        // The picker is checked before the report is built, so no report work is done when no save
        // dialog is attached.
        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "General Ledger CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildGeneralLedgerReport();
        // Pairs each entry with its owning account so the account columns repeat on every row; an
        // account with no entries adds no rows.
        var rows = report.Accounts.SelectMany(account => account.Entries.Select(entry => (account, entry))).ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "There are no general ledger rows to export.";
            return;
        }

        // The date in the name comes from UTC, so near midnight it can differ from the user's
        // local date.
        var suggestedName = $"General_Ledger_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // await using disposes the destination after the export, including when it throws;
        // ConfigureAwait(true) resumes on the captured context before StatusMessage is set.
        await using var destination = await PickCsvDestinationAsync(suggestedName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "General Ledger CSV export cancelled.";
            return;
        }

        // Rows stays empty because the row values are passed to ExportAsync separately. PiiColumns
        // lists the columns to treat as PII only while PII is hidden; when PII is visible, the
        // list is empty.
        var tableData = new TableData
        {
            Headers =
            [
                "Account Code",
                "Account Name",
                "Type",
                "Journal #",
                "Date",
                "Source",
                "Reference",
                "Description",
                "Debit",
                "Credit",
                "Net Amount"
            ],
            Rows = [],
            PiiColumns = IsPiiVisible
                ? []
                : ["Reference", "Description"]
        };

        // Dictionary keys must match the header strings exactly. Debit and Credit are blank unless
        // positive, while Net Amount is always written; for example, 1234.5 formats as "1,234.50"
        // under the invariant culture.
        var exportRows = rows
            .Select(row => new Dictionary<string, string>
            {
                ["Account Code"] = row.account.Code,
                ["Account Name"] = row.account.Name,
                ["Type"] = row.account.Type,
                ["Journal #"] = row.entry.JournalNumber,
                ["Date"] = row.entry.JournalDate,
                ["Source"] = row.entry.SourceType,
                ["Reference"] = row.entry.Reference,
                ["Description"] = row.entry.Description,
                ["Debit"] = row.entry.Debit > 0 ? row.entry.Debit.ToString("N2", CultureInfo.InvariantCulture) : "",
                ["Credit"] = row.entry.Credit > 0 ? row.entry.Credit.ToString("N2", CultureInfo.InvariantCulture) : ""
                ,
                ["Net Amount"] = row.entry.NetAmount.ToString("N2", CultureInfo.InvariantCulture)
            })
            .ToList();

        await _csvExportService.ExportAsync(tableData, exportRows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {exportRows.Count:N0} general ledger rows to CSV.";
    }

    /// <summary>
    /// Uses the same CSV permission as the general ledger export, but builds its rows from the
    /// exception report.
    /// </summary>
    private async Task ExportGlExceptionsToCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "GL Exceptions CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "GL Exceptions CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildGlExceptionReport();
        if (report.Rows.Count == 0)
        {
            StatusMessage = "There are no GL exception rows to export.";
            return;
        }

        var suggestedName = $"GL_Exceptions_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var destination = await PickCsvDestinationAsync(suggestedName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "GL Exceptions CSV export cancelled.";
            return;
        }

        var tableData = new TableData
        {
            Headers =
            [
                "Date",
                "Journal #",
                "Account Code",
                "Account Name",
                "Description",
                "Source",
                "Reference",
                "Amount",
                "Dr/Cr",
                "Severity",
                "Exception Types"
            ],
            Rows = [],
            PiiColumns = IsPiiVisible
                ? []
                : ["Description", "Reference"]
        };

        // Amount is written unsigned, and the sign becomes the Dr/Cr column: -250 gives "250.00"
        // and "Cr", and a zero amount counts as "Dr".
        var exportRows = report.Rows.Select(row => new Dictionary<string, string>
        {
            ["Date"] = row.JournalDate,
            ["Journal #"] = row.JournalNumber,
            ["Account Code"] = row.AccountCode,
            ["Account Name"] = row.AccountName,
            ["Description"] = row.Description,
            ["Source"] = row.SourceType,
            ["Reference"] = row.Reference,
            ["Amount"] = Math.Abs(row.Amount).ToString("N2", CultureInfo.InvariantCulture),
            ["Dr/Cr"] = row.Amount >= 0 ? "Dr" : "Cr",
            ["Severity"] = row.Severity,
            ["Exception Types"] = string.Join("; ",
                row.ExceptionTypes.Select(type =>
                    GlExceptionService.TypeInfos.FirstOrDefault(info => info.Type == type)?.Label ?? type))
        }).ToList();

        await _csvExportService.ExportAsync(tableData, exportRows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {exportRows.Count:N0} GL exception rows to CSV.";
    }

    /// <summary>
    /// Checks the narrative timeline permission rather than the CSV one. PII is controlled by
    /// ShowNarrativePii instead of IsPiiVisible, both for the column list and for the flag passed
    /// to the service.
    /// </summary>
    private async Task ExportNarrativeTimelineToCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowNarrativeTimelineExports, "Narrative Timeline CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Narrative Timeline CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildNarrativeTimelineReport();
        if (report.Events.Count == 0)
        {
            StatusMessage = "There are no narrative events to export.";
            return;
        }

        var suggestedName = $"Narrative_Timeline_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var destination = await PickCsvDestinationAsync(suggestedName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Narrative Timeline CSV export cancelled.";
            return;
        }

        var tableData = new TableData
        {
            Headers =
            [
                "Timestamp",
                "Section",
                "Identifier",
                "Contact",
                "Event Type",
                "Source",
                "Sentence"
            ],
            Rows = [],
            PiiColumns = ShowNarrativePii
                ? []
                : ["Contact"]
        };

        // Sentence is produced by RenderNarrativeSentence for each event, so the CSV carries the
        // same sentence text that method builds.
        var exportRows = report.Events.Select(timelineEvent => new Dictionary<string, string>
        {
            ["Timestamp"] = timelineEvent.Timestamp,
            ["Section"] = timelineEvent.Section,
            ["Identifier"] = timelineEvent.Identifier,
            ["Contact"] = timelineEvent.ContactName,
            ["Event Type"] = timelineEvent.EventTypeLabel,
            ["Source"] = timelineEvent.Source,
            ["Sentence"] = RenderNarrativeSentence(timelineEvent)
        }).ToList();

        // ShowNarrativePii goes to the service in the position the other two exports use for
        // IsPiiVisible.
        await _csvExportService.ExportAsync(tableData, exportRows, destination, ShowNarrativePii, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {exportRows.Count:N0} narrative timeline events to CSV.";
    }
}
