/*
 * Two handlers export report data to CSV, one for per-customer payment performance and one for
 * tracking usage line items. Each checks the CSV export permission and that a save picker is
 * attached, then builds its report and stops early if there are no rows. Only after that does it
 * ask for a destination stream, using a file name stamped with the UTC date. It turns each report
 * entry into a header-keyed dictionary of invariant-culture strings and passes the dictionaries to
 * `_csvExportService` with the PII visibility flag. The outcome of every path is reported through
 * `StatusMessage`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Views;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private async Task ExportPaymentPerformanceCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Payment Performance CSV export")) return;
        if (PickCsvDestinationAsync is null) { StatusMessage = "Payment Performance CSV export is unavailable until the desktop save picker is attached."; return; }

        // The report is built and checked for rows before the picker opens, so the user is never
        // asked for a file when there is nothing to write.
        var report = BuildPaymentPerformanceReport();
        if (report.Customers.Count == 0) { StatusMessage = "There are no payment performance rows to export."; return; }

        var fileName = $"Payment_Performance_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // `await using` disposes the chosen stream when the method ends, after the export has
        // finished. `ConfigureAwait(true)` resumes on the captured context, where `StatusMessage`
        // is then set. A null stream means the user cancelled the picker.
        await using var output = await PickCsvDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (output is null) { StatusMessage = "Payment Performance CSV export cancelled."; return; }

        // The real rows go to `ExportAsync` as a separate argument, and `Rows` stays empty. When
        // PII is hidden, "Contact Name" is listed as a PII column.
        var tableData = new TableData
        {
            Headers = new[] { "Contact Name", "Total Invoices", "Paid", "Overdue", "Avg Days to Pay", "Late/Early Days", "On-Time %", "Total Invoiced", "Total Outstanding", "Rating" },
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = IsPiiVisible ? Array.Empty<string>() : new[] { "Contact Name" }
        };

        // When `PaidCount` is 0, the averages and on-time percentage are left blank rather than
        // written as zero. For example, an `OnTimePercent` of 87.6 becomes "88%", and a
        // `TotalInvoiced` of 1234.5 becomes "1,234.50". An outstanding amount of 0.005 or less,
        // such as 0.004, is written as blank.
        var rows = report.Customers.Select(customer => new Dictionary<string, string>
        {
            ["Contact Name"] = customer.ContactName,
            ["Total Invoices"] = customer.TotalInvoices.ToString(CultureInfo.InvariantCulture),
            ["Paid"] = customer.PaidCount.ToString(CultureInfo.InvariantCulture),
            ["Overdue"] = customer.OverdueCount.ToString(CultureInfo.InvariantCulture),
            ["Avg Days to Pay"] = customer.PaidCount > 0 ? customer.AvgDaysToPay.ToString("N1", CultureInfo.InvariantCulture) : "",
            ["Late/Early Days"] = customer.PaidCount > 0 ? customer.AvgDaysLateEarly.ToString("N1", CultureInfo.InvariantCulture) : "",
            ["On-Time %"] = customer.PaidCount > 0 ? customer.OnTimePercent.ToString("N0", CultureInfo.InvariantCulture) + "%" : "",
            ["Total Invoiced"] = customer.TotalInvoiced.ToString("N2", CultureInfo.InvariantCulture),
            ["Total Outstanding"] = customer.TotalOutstanding > 0.005m ? customer.TotalOutstanding.ToString("N2", CultureInfo.InvariantCulture) : "",
            ["Rating"] = customer.Rating
        }).ToList();

        await _csvExportService.ExportAsync(tableData, rows, output, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} payment performance rows to CSV.";
    }

    private async Task ExportTrackingUsageCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Tracking Usage CSV export")) return;
        if (PickCsvDestinationAsync is null) { StatusMessage = "Tracking Usage CSV export is unavailable until the desktop save picker is attached."; return; }

        var report = BuildTrackingUsageReport();
        // Items are flattened across all groups, and each item is paired with its group. The
        // option name, category and ID are therefore repeated on every line.
        var rows = report.Groups
            .SelectMany(group => group.Items.Select(item => new { GroupRow = group, Row = item }))
            .ToList();

        if (rows.Count == 0) { StatusMessage = "There are no tracking usage rows to export."; return; }

        var fileName = $"Tracking_Usage_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var output = await PickCsvDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (output is null) { StatusMessage = "Tracking Usage CSV export cancelled."; return; }

        var tableData = new TableData
        {
            Headers = new[] { "Tracking Option", "Category", "TrackingOptionId", "Section", "Parent", "Date", "Description", "Account", "Net Amount" },
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = IsPiiVisible ? Array.Empty<string>() : new[] { "Parent", "Description" }
        };

        // The Account column is blank when the code is blank, even if a name exists. A code of
        // "200" with the name "Sales" gives "200 - Sales", and a code with no name gives just
        // "200".
        var exportRows = rows.Select(row => new Dictionary<string, string>
        {
            ["Tracking Option"] = row.GroupRow.OptionName,
            ["Category"] = row.GroupRow.CategoryName,
            ["TrackingOptionId"] = row.GroupRow.OptionId,
            ["Section"] = row.Row.Section,
            ["Parent"] = row.Row.ParentLabel,
            ["Date"] = row.Row.Date,
            ["Description"] = row.Row.Description,
            ["Account"] = string.IsNullOrWhiteSpace(row.Row.AccountCode) ? "" : string.IsNullOrWhiteSpace(row.Row.AccountName) ? row.Row.AccountCode : $"{row.Row.AccountCode} - {row.Row.AccountName}",
            ["Net Amount"] = row.Row.LineAmount.ToString("N2", CultureInfo.InvariantCulture)
        }).ToList();

        // The count in the status message is the number of dictionaries built, which is one per
        // tracking item across every group.
        await _csvExportService.ExportAsync(tableData, exportRows, output, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {exportRows.Count:N0} tracking usage rows to CSV.";
    }
}
