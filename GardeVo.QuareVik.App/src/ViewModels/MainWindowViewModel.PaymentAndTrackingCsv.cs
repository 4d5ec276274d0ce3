/*
 * Exports the payment performance and tracking usage reports to CSV files that the user picks
 * through a save dialog. Both export methods follow the same steps: check the CSV export
 * permission, confirm a picker is attached, build the report, stop if it has no rows, ask for a
 * destination, map each row to a dictionary keyed by header text, and hand everything to the CSV
 * export service with the PII visibility flag. Each early exit and each success sets
 * StatusMessage, so the user always sees why an export did or did not happen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public enum NavigationTarget
    {
        Dashboard,
        XeroAuthentication,
        ImportSupportFiles,
        ImportDataSource,
        ImportedData,
        TrackingUsageReport,
        PaymentPerformanceReport,
        TransactionChainReport
    }

    public async Task ExportPaymentPerformanceCsvAsync(CancellationToken cancellationToken)
    {
        // The permission check comes first, so no report is built and no picker opens when CSV
        // exports are not allowed.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Payment Performance CSV export"))
        {
            return;
        }

        // PickCsvDestinationAsync is a settable delegate that may still be null, so the method
        // stops before doing any report work.
        if (PickCsvDestinationAsync == null)
        {
            StatusMessage = "Payment Performance CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildPaymentPerformanceReport();
        // The empty check runs before the picker so the user is not asked for a file that would
        // get only headers.
        if (report.Customers.Count == 0)
        {
            StatusMessage = "There are no payment performance rows to export.";
            return;
        }

        // The date comes from UTC, so close to local midnight the file name can show the
        // neighbouring day.
        var fileName = $"Payment_Performance_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // await using disposes the destination only after the export finishes, and
        // ConfigureAwait(true) resumes on the captured context so the StatusMessage updates stay
        // on the UI side.
        await using var destination = await PickCsvDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        // A null destination means the picker returned no file, which is treated as a
        // cancellation.
        if (destination == null)
        {
            StatusMessage = "Payment Performance CSV export cancelled.";
            return;
        }

        // Rows stays empty because the rows go to the export service separately. When PII is
        // hidden, Contact Name is flagged as a PII column.
        var table = new TableData
        {
            Headers = ["Contact Name", "Total Invoices", "Paid", "Overdue", "Avg Days to Pay", "Late/Early Days", "On-Time %", "Total Invoiced", "Total Outstanding", "Rating"],
            Rows = [],
            PiiColumns = IsPiiVisible ? [] : ["Contact Name"]
        };

        var rows = report.Customers
            .Select(customer => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
            {
                // Each key must match a Headers entry exactly. The averages and On-Time % are left
                // blank when PaidCount is 0, because those figures would otherwise read as real
                // zeros. The N formats add comma group separators, so 1234.5 becomes "1,234.50".
                // An outstanding amount of 0.005 or less, such as 0.004, would round to 0.00, so
                // it is written as blank instead.
                ["Contact Name"] = customer.ContactName,
                ["Total Invoices"] = customer.TotalInvoices.ToString(CultureInfo.InvariantCulture),
                ["Paid"] = customer.PaidCount.ToString(CultureInfo.InvariantCulture),
                ["Overdue"] = customer.OverdueCount.ToString(CultureInfo.InvariantCulture),
                ["Avg Days to Pay"] = customer.PaidCount > 0 ? customer.AvgDaysToPay.ToString("N1", CultureInfo.InvariantCulture) : "",
                ["Late/Early Days"] = customer.PaidCount > 0 ? customer.AvgDaysLateEarly.ToString("N1", CultureInfo.InvariantCulture) : "",
                ["On-Time %"] = customer.PaidCount > 0 ? $"{customer.OnTimePercent.ToString("N0", CultureInfo.InvariantCulture)}%" : "",
                ["Total Invoiced"] = customer.TotalInvoiced.ToString("N2", CultureInfo.InvariantCulture),
                ["Total Outstanding"] = customer.TotalOutstanding > 0.005m ? customer.TotalOutstanding.ToString("N2", CultureInfo.InvariantCulture) : "",
                ["Rating"] = customer.Rating
            })
            .ToList();

        await _csvExportService.ExportAsync(table, rows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        StatusMessage = $"Exported {rows.Count:N0} payment performance rows to CSV.";
    }

    public async Task ExportTrackingUsageCsvAsync(CancellationToken cancellationToken)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Tracking Usage CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync == null)
        {
            StatusMessage = "Tracking Usage CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildTrackingUsageReport();
        // Each item becomes one (group, item) pair, so a group with no items adds no rows. The
        // emptiness check counts these pairs, not the groups.
        var lines = report.Groups
            .SelectMany(group => group.Items.Select(item => (Group: group, Item: item)))
            .ToList();
        if (lines.Count == 0)
        {
            StatusMessage = "There are no tracking usage rows to export.";
            return;
        }

        var fileName = $"Tracking_Usage_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        await using var destination = await PickCsvDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination == null)
        {
            StatusMessage = "Tracking Usage CSV export cancelled.";
            return;
        }

        // Parent and Description are the columns flagged as PII when it is hidden.
        var table = new TableData
        {
            Headers = ["Tracking Option", "Category", "TrackingOptionId", "Section", "Parent", "Date", "Description", "Account", "Net Amount"],
            Rows = [],
            PiiColumns = IsPiiVisible ? [] : ["Parent", "Description"]
        };

        var rows = lines
            .Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
            {
                // Account combines code and name, so "200" with "Sales" gives "200 - Sales". A
                // code with no name gives just the code, and a name with no code gives a blank.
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
            })
            .ToList();

        await _csvExportService.ExportAsync(table, rows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        // Reports the number of flattened item rows, not the number of groups.
        StatusMessage = $"Exported {rows.Count:N0} tracking usage rows to CSV.";
    }
}
