/*
 * Turns chain fracture, tracking, general ledger and GL exception data into flat rows of strings
 * keyed by column name, for CSV export and detail views. The chain fracture export runs its checks
 * in order: the permission, then whether a save picker is attached, then whether the report has
 * rows. Only after all three pass does it ask for a destination, map each fracture to a row and
 * hand the rows to the CSV export service. Amounts use "N2" with the invariant culture, so 1234.5
 * becomes "1,234.50" whatever the user's locale.
 */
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
    private async Task ExportChainFractureAsync(CancellationToken cancellationToken)
    {
        // Checked first, so a denied export never builds the report or opens a picker.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Chain fracture CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Chain fracture CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        // The report is built before the picker opens, so an empty report ends with a status
        // message instead of a pointless save prompt.
        var report = BuildChainFractureReport();
        if (report.Fractures.Count == 0)
        {
            StatusMessage = "There are no chain fracture rows to export.";
            return;
        }

        var defaultFileName = $"Chain_Fractures_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // ConfigureAwait(true) resumes on the captured context, so the StatusMessage updates after
        // each await run where the first ones did.
        var destinationStream = await PickCsvDestinationAsync(defaultFileName, cancellationToken).ConfigureAwait(true);
        if (destinationStream is null)
        {
            StatusMessage = "Chain fracture CSV export cancelled.";
            return;
        }

        // The picked stream is disposed when this block ends, even if the export throws.
        await using (destinationStream)
        {
            // Each row's keys are exactly the header strings below, which ties every cell to its
            // column.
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

            // Rows stays empty because the row data is passed to the service separately.
            var table = new TableData
            {
                Headers = ["Fracture Type", "Section", "Document #", "Contact", "Amount", "Date", "Status", "Description"],
                Rows = [],
                PiiColumns = IsPiiVisible ? Array.Empty<string>() : ["Contact"]
            };

            await _csvExportService.ExportAsync(table, rows, destinationStream, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        }

        // The count uses "N0" in the current culture, so 1500 rows may show as "1,500".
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
