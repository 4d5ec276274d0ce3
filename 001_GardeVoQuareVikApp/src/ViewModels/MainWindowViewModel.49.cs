using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private async Task ExportBackDatedAdjustmentsAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Back-Dated Adjustments CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Back-Dated Adjustments CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The report is built before the picker opens so that an empty report never shows a save
        // dialog.
        var report = BuildBackDatedAdjustmentReport();
        if (report.Flags.Count == 0)
        {
            StatusMessage = "There are no back-dated adjustment rows to export.";
            return;
        }

        // The date is taken in UTC, so near midnight it can differ from the user's local date.
        var defaultFileName = $"Back_Dated_Adjustments_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // ConfigureAwait(true) resumes on the calling context, so StatusMessage is still set from
        // the UI thread after the picker returns.
        var destinationStream = await PickCsvDestinationAsync(defaultFileName, cancellationToken).ConfigureAwait(true);
        if (destinationStream is null)
        {
            StatusMessage = "Back-Dated Adjustments CSV export cancelled.";
            return;
        }

        // The stream is disposed even if the export throws, and the success message below is then
        // never reached.
        await using (destinationStream)
        {
            // Each key must match a Headers entry below character for character, since rows are
            // keyed by column title; keep the two lists in step when adding or renaming a column.
            var rows = report.Flags.Select(flag => new Dictionary<string, string>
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
            }).ToList();

            // Rows stays empty here because the row dictionaries are handed to ExportAsync as a
            // separate argument.
            var table = new TableData
            {
                Headers =
                [
                    "Risk Band",
                    "Risk Score",
                    "Section",
                    "Identifier",
                    "Contact",
                    "Status",
                    "Amount",
                    "Transaction Date",
                    "Updated Date",
                    "Gap (days)",
                    "Deadline",
                    "Deadline Date",
                    "Reason",
                    "Detail"
                ],
                Rows = [],
                PiiColumns = IsPiiVisible ? Array.Empty<string>() : ["Contact"]
            };

            await _csvExportService.ExportAsync(table, rows, destinationStream, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        }

        StatusMessage = $"Exported {report.Flags.Count:N0} back-dated adjustment rows to CSV.";
    }

    private async Task ExportChainFractureAsync(CancellationToken cancellationToken)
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

        var report = BuildChainFractureReport();
        if (report.Fractures.Count == 0)
        {
            StatusMessage = "There are no chain fracture rows to export.";
            return;
        }

        var defaultFileName = $"Chain_Fractures_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        var destinationStream = await PickCsvDestinationAsync(defaultFileName, cancellationToken).ConfigureAwait(true);
        if (destinationStream is null)
        {
            StatusMessage = "Chain fracture CSV export cancelled.";
            return;
        }

        await using (destinationStream)
        {
            var rows = report.Fractures.Select(fracture => new Dictionary<string, string>
            {
                ["Fracture Type"] = fracture.TypeLabel,
                ["Section"] = fracture.Section,
                ["Document #"] = fracture.DocumentNumber,
                ["Contact"] = fracture.ContactName,
                ["Amount"] = fracture.Amount.ToString("N2", CultureInfo.InvariantCulture),
                ["Date"] = fracture.Date,
                ["Status"] = fracture.Status,
                ["Description"] = fracture.Description
            }).ToList();

            var table = new TableData
            {
                Headers = ["Fracture Type", "Section", "Document #", "Contact", "Amount", "Date", "Status", "Description"],
                Rows = [],
                PiiColumns = IsPiiVisible ? Array.Empty<string>() : ["Contact"]
            };

            await _csvExportService.ExportAsync(table, rows, destinationStream, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        }

        StatusMessage = $"Exported {report.Fractures.Count:N0} chain fracture rows to CSV.";
    }

    private static IReadOnlyDictionary<string, string> BuildTrackingBreakdownDetailsRow(
        (TrackingUsageGroup Group, TrackingLineItem Item) row)
    {
        return new Dictionary<string, string>
        {
            ["Tracking Option"] = row.Group.OptionName,
            ["Category"] = row.Group.CategoryName,
            ["TrackingOptionId"] = row.Group.OptionId,
            ["Section"] = row.Item.Section,
            ["Parent"] = row.Item.ParentLabel,
            ["Date"] = row.Item.Date,
            ["Description"] = row.Item.Description,
            ["Account"] = string.IsNullOrWhiteSpace(row.Item.AccountCode)
                ? ""
                : string.IsNullOrWhiteSpace(row.Item.AccountName)
                    ? row.Item.AccountCode
                    : $"{row.Item.AccountCode} - {row.Item.AccountName}",
            ["Net Amount"] = row.Item.LineAmount.ToString("N2", CultureInfo.InvariantCulture)
        };
    }

    private static IReadOnlyDictionary<string, string> BuildGeneralLedgerDetailsRow(
        (GeneralLedgerAccount Account, GeneralLedgerEntry Entry) row)
    {
        return new Dictionary<string, string>
        {
            ["Account Code"] = row.Account.Code,
            ["Account Name"] = row.Account.Name,
            ["Type"] = row.Account.Type,
            ["Journal #"] = row.Entry.JournalNumber,
            ["Date"] = row.Entry.JournalDate,
            ["Source"] = row.Entry.SourceType,
            ["Reference"] = row.Entry.Reference,
            ["Description"] = row.Entry.Description,
            ["Debit"] = row.Entry.Debit > 0m ? row.Entry.Debit.ToString("N2", CultureInfo.InvariantCulture) : "",
            ["Credit"] = row.Entry.Credit > 0m ? row.Entry.Credit.ToString("N2", CultureInfo.InvariantCulture) : "",
            ["Net Amount"] = row.Entry.NetAmount.ToString("N2", CultureInfo.InvariantCulture)
        };
    }

    private static IReadOnlyDictionary<string, string> BuildGlExceptionsRow(GlExceptionRow row)
    {
        return new Dictionary<string, string>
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
            ["Exception Types"] = string.Join("; ", row.ExceptionTypes.Select(type => GlExceptionService.TypeInfos.FirstOrDefault(info => info.Type == type)?.Label ?? type))
        };
    }
}
