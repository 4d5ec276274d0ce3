/*
 * Holds three CSV export commands of the main view model: back-dated adjustments, chain fractures
 * and GL exceptions. Each first checks the protected-package CSV permission and returns at once if
 * it is refused. Otherwise it needs the save-picker delegate and a non-empty report before it asks
 * the user for a file. Report entries are turned into string dictionaries keyed by header name and
 * passed to the shared CSV export service along with the current PII visibility. The chosen stream
 * is disposed after the export, whether it succeeds or throws, and StatusMessage is set on success
 * and on each early exit after the permission check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Reports;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Top-level view model that coordinates import state, preview content, and export actions.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Exports the back-dated adjustment review queue.
    /// </summary>
    public async Task ExportBackDatedAdjustmentsAsync(CancellationToken cancellationToken = default)
    {
        // The permission check comes first, so a refused export builds no report and opens no
        // dialog; this method sets no StatusMessage on that path.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Back-Dated Adjustments CSV export"))
        {
            return;
        }

        // PickCsvDestinationAsync is a delegate that the desktop layer supplies; while it is null
        // no destination can be chosen.
        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Back-Dated Adjustments CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The report is built before the picker opens, so an empty report ends the export without
        // prompting the user.
        var report = BuildBackDatedAdjustmentReport();
        if (report.Flags.Count == 0)
        {
            StatusMessage = "There are no back-dated adjustment rows to export.";
            return;
        }

        // The date comes from UtcNow, so the suggested name carries the UTC date, which can differ
        // from the local calendar day near midnight.
        var suggestedFileName = $"Back_Dated_Adjustments_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // ConfigureAwait(true) resumes on the captured UI context, so the StatusMessage updates
        // below run where bound properties expect them.
        var destination = await PickCsvDestinationAsync(suggestedFileName, cancellationToken).ConfigureAwait(true);
        // A null stream means the user dismissed the save dialog.
        if (destination is null)
        {
            StatusMessage = "Back-Dated Adjustments CSV export cancelled.";
            return;
        }

        try
        {
            // Rows stays empty because the rows go to ExportAsync separately. When PII is hidden,
            // Contact is listed as a PII column; when it is visible, no column is listed.
            var data = new TableData
            {
                Headers = ["Risk Band", "Risk Score", "Section", "Identifier", "Contact", "Status", "Amount", "Transaction Date", "Updated Date", "Gap (days)", "Deadline", "Deadline Date", "Reason", "Detail"],
                Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
                PiiColumns = IsPiiVisible
                    ? Array.Empty<string>()
                    : ["Contact"]
            };

            // Each dictionary key must match a Headers entry exactly. Amount uses invariant N2, so
            // 1234.5 becomes "1,234.50", and the number formats stay the same on every machine
            // culture.
            var exportRows = report.Flags
                .Select(flag => new Dictionary<string, string>
                {
                    ["Risk Band"] = flag.RiskBand,
                    ["Risk Score"] = flag.RiskScore.ToString(CultureInfo.InvariantCulture),
                    ["Section"] = flag.Section,
                    ["Identifier"] = flag.Identifier,
                    ["Contact"] = flag.ContactName,
                    ["Status"] = flag.Status,
                    ["Amount"] = flag.Amount.ToString("N2", CultureInfo.InvariantCulture),
                    ["Transaction Date"] = flag.TransactionDate,
                    ["Updated Date"] = flag.UpdatedDate,
                    ["Gap (days)"] = flag.GapDays.ToString(CultureInfo.InvariantCulture),
                    ["Deadline"] = flag.DeadlineLabel,
                    ["Deadline Date"] = flag.DeadlineDate,
                    ["Reason"] = flag.ReasonLabel,
                    ["Detail"] = flag.Detail
                })
                .ToList();

            // If ExportAsync throws, the exception propagates and StatusMessage keeps its earlier
            // text, while the finally block still releases the stream.
            await _csvExportService.ExportAsync(data, exportRows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
            // N0 here uses the current culture, so 1500 rows reads "1,500" under en-US.
            StatusMessage = $"Exported {exportRows.Count:N0} back-dated adjustment rows to CSV.";
        }
        finally
        {
            // Disposal runs on success, on cancellation and on failure, so the file handle is
            // never left open by this method.
            if (destination is not null)
            {
                await destination.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Exports the protected chain fracture report.
    /// </summary>
    public async Task ExportChainFracturesAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Chain fracture CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Chain fracture CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        // As in the adjustments export, an empty fracture list returns before any dialog is shown.
        var report = BuildChainFractureReport();
        if (report.Fractures.Count == 0)
        {
            StatusMessage = "There are no chain fracture rows to export.";
            return;
        }

        var suggestedFileName = $"Chain_Fractures_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        var destination = await PickCsvDestinationAsync(suggestedFileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Chain fracture CSV export cancelled.";
            return;
        }

        try
        {
            // Contact is the only column that can be listed as PII, following the same visibility
            // rule as the adjustments export.
            var data = new TableData
            {
                Headers = ["Fracture Type", "Section", "Document #", "Contact", "Amount", "Date", "Status", "Description"],
                Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
                PiiColumns = IsPiiVisible
                    ? Array.Empty<string>()
                    : ["Contact"]
            };

            // Amount uses the invariant N2 format, and the other fields are copied as the report
            // already formats them.
            var exportRows = report.Fractures
                .Select(fracture => new Dictionary<string, string>
                {
                    ["Fracture Type"] = fracture.TypeLabel,
                    ["Section"] = fracture.Section,
                    ["Document #"] = fracture.DocumentNumber,
                    ["Contact"] = fracture.ContactName,
                    ["Amount"] = fracture.Amount.ToString("N2", CultureInfo.InvariantCulture),
                    ["Date"] = fracture.Date,
                    ["Status"] = fracture.Status,
                    ["Description"] = fracture.Description
                })
                .ToList();

            await _csvExportService.ExportAsync(data, exportRows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
            StatusMessage = $"Exported {exportRows.Count:N0} chain fracture rows to CSV.";
        }
        finally
        {
            if (destination is not null)
            {
                await destination.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Exports the flagged subset of the current GL Exception Report to CSV.
    /// </summary>
    public async Task ExportGlExceptionReportCsvAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "GL exception CSV export"))
        {
            return;
        }

        // GlExceptionRows must already be populated, so this guard asks the user to open the
        // report. It runs before the picker check.
        if (GlExceptionRows.Count == 0)
        {
            StatusMessage = "Open the GL Exception Report first, then export it.";
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "GL exception CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The report rows are materialised once; the same list feeds the CSV rows and the count in
        // the final message.
        var flaggedRows = BuildGlExceptionReport().Rows.ToList();

        var suggestedName = $"GL_Exceptions_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        var destination = await PickCsvDestinationAsync(suggestedName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "GL exception CSV export cancelled.";
            return;
        }

        // await using disposes the stream when the block ends, even if ExportAsync throws.
        await using (destination)
        {
            // PiiColumns is empty, so this export lists no column as PII.
            var data = new TableData
            {
                Headers = ["Date", "Journal #", "Account Code", "Account Name", "Description", "Source", "Reference", "Amount", "Dr/Cr", "Severity", "Exception Types"],
                Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
                PiiColumns = []
            };

            // The cast makes the list's element type IReadOnlyDictionary rather than Dictionary.
            var exportRows = flaggedRows
                .Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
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
                })
                .ToList();

            await _csvExportService.ExportAsync(data, exportRows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        }

        // Execution reaches this line only after a successful export, with destination non-null,
        // so the name shown is the suggested name rather than a path from the stream.
        StatusMessage = $"Exported {flaggedRows.Count:N0} flagged GL journal lines to {Path.GetFileName(destination is null ? "" : suggestedName)}.";
    }
}
