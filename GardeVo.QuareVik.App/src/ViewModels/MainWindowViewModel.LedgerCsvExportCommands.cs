/*
 * Builds three CSV exports (general ledger entries, GL exception rows and narrative timeline
 * events) from in-memory reports and writes them through the shared CSV export service. Every
 * export runs the same sequence: a permission check, a check that a save picker is attached,
 * building the report, stopping early when it has no rows, asking the picker for a destination
 * stream, then mapping each row to a header-keyed dictionary. Outcomes are reported only through
 * StatusMessage. A PII visibility flag drives both the masked column list and the flag passed to
 * the export service.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Produces one CSV row per ledger entry, repeating the owning account's code, name and type on
    /// each of its rows.
    /// </summary>
    public async Task ExportGeneralLedgerCsvAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "General Ledger CSV export"))
        {
            return;
        }

        // Without a picker, the report is never built and the export stops with a status message.
        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "General Ledger CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildGeneralLedgerReport();
        // Flattens accounts into (account, entry) pairs. An account with 3 entries and one with 2
        // yield 5 rows, and an account with no entries adds none.
        var flatRows = report.Accounts
            .SelectMany(account => account.Entries.Select(entry => ValueTuple.Create(account, entry)))
            .ToList();
        // This check runs before the picker opens, so the user is never prompted to save an empty
        // file.
        if (flatRows.Count == 0)
        {
            StatusMessage = "There are no general ledger rows to export.";
            return;
        }

        // The date in the suggested name is the UTC date, so near midnight it can differ from the
        // local calendar date.
        var fileName = $"General_Ledger_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // Await using disposes the destination once the export finishes or fails.
        // ConfigureAwait(true) resumes on the captured context before StatusMessage is set.
        await using var destination = await PickCsvDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        // A null destination means the picker returned no target, so nothing is written.
        if (destination is null)
        {
            StatusMessage = "General Ledger CSV export cancelled.";
            return;
        }

        // Rows is left empty because the row data goes to ExportAsync as a separate argument. When
        // PII is hidden, Reference and Description are listed as PII columns.
        var tableData = new TableData
        {
            Headers = ["Account Code", "Account Name", "Type", "Journal #", "Date", "Source", "Reference", "Description", "Debit", "Credit", "Net Amount"],
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = IsPiiVisible ? [] : ["Reference", "Description"]
        };

        var rows = flatRows.Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
        {
            ["Account Code"] = row.Item1.Code,
            ["Account Name"] = row.Item1.Name,
            ["Type"] = row.Item1.Type,
            ["Journal #"] = row.Item2.JournalNumber,
            ["Date"] = row.Item2.JournalDate,
            ["Source"] = row.Item2.SourceType,
            ["Reference"] = row.Item2.Reference,
            ["Description"] = row.Item2.Description,
            ["Debit"] = row.Item2.Debit > 0m ? row.Item2.Debit.ToString("N2", CultureInfo.InvariantCulture) : "",
            ["Credit"] = row.Item2.Credit > 0m ? row.Item2.Credit.ToString("N2", CultureInfo.InvariantCulture) : "",
            ["Net Amount"] = row.Item2.NetAmount.ToString("N2", CultureInfo.InvariantCulture)
        }).ToList();

        await _csvExportService.ExportAsync(tableData, rows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} general ledger rows to CSV.";
    }

    /// <summary>
    /// Same flow as the ledger export, but each report row already carries its account fields, so
    /// no flattening is needed.
    /// </summary>
    public async Task ExportGlExceptionsCsvAsync(CancellationToken cancellationToken = default)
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

        var fileName = $"GL_Exceptions_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var destination = await PickCsvDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "GL Exceptions CSV export cancelled.";
            return;
        }

        var tableData = new TableData
        {
            Headers = ["Date", "Journal #", "Account Code", "Account Name", "Description", "Source", "Reference", "Amount", "Dr/Cr", "Severity", "Exception Types"],
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = IsPiiVisible ? [] : ["Description", "Reference"]
        };

        var rows = report.Rows.Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
        {
            ["Date"] = row.JournalDate,
            ["Journal #"] = row.JournalNumber,
            ["Account Code"] = row.AccountCode,
            ["Account Name"] = row.AccountName,
            ["Description"] = row.Description,
            ["Source"] = row.SourceType,
            ["Reference"] = row.Reference,
            ["Amount"] = Math.Abs(row.Amount).ToString("N2", CultureInfo.InvariantCulture),
            ["Dr/Cr"] = row.Amount >= 0m ? "Dr" : "Cr",
            ["Severity"] = row.Severity,
            ["Exception Types"] = string.Join("; ", row.ExceptionTypes.Select(type =>
                GlExceptionService.TypeInfos.FirstOrDefault(info => info.Type == type)?.Label ?? type))
        }).ToList();

        await _csvExportService.ExportAsync(tableData, rows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} GL exception rows to CSV.";
    }

    /// <summary>
    /// Uses its own permission flag, and ShowNarrativePii (not IsPiiVisible) governs masking of the
    /// Contact column.
    /// </summary>
    public async Task ExportNarrativeTimelineCsvAsync(CancellationToken cancellationToken = default)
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

        var fileName = $"Narrative_Timeline_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var destination = await PickCsvDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Narrative Timeline CSV export cancelled.";
            return;
        }

        var tableData = new TableData
        {
            Headers = ["Timestamp", "Section", "Identifier", "Contact", "Event Type", "Source", "Sentence"],
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = ShowNarrativePii ? [] : ["Contact"]
        };

        var rows = report.Events.Select(timelineEvent => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
        {
            ["Timestamp"] = timelineEvent.Timestamp,
            ["Section"] = timelineEvent.Section,
            ["Identifier"] = timelineEvent.Identifier,
            ["Contact"] = timelineEvent.ContactName,
            ["Event Type"] = timelineEvent.EventTypeLabel,
            ["Source"] = timelineEvent.Source,
            ["Sentence"] = RenderNarrativeSentence(timelineEvent)
        }).ToList();

        // ShowNarrativePii is passed here as well, so masking in this export follows the narrative
        // flag only.
        await _csvExportService.ExportAsync(tableData, rows, destination, ShowNarrativePii, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} narrative timeline events to CSV.";
    }

}
