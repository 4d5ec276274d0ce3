// Members of MainWindowViewModel from other versions of the program, moved here from the kept
// partial files: they need types and members that exist nowhere, and nothing calls them.
// This file is kept out of the build (see README).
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
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Exports the vendor payment-performance report to a CSV file the user picks. It stops with a
    /// status message at the first gate that fails: permission, a missing save picker, an empty
    /// report or a cancelled picker. The report is built before the picker opens, so the user is
    /// never asked to save an empty export.
    /// </summary>
    public async Task ExportVendorPaymentPerformanceCsvAsync(CancellationToken cancellationToken = default)
    {
        // A false result ends the export before any report is built or any file is asked for.
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Payment Performance CSV export"))
        {
            return;
        }

        // The picker is a nullable delegate and may not be attached, so it is checked before it
        // can be called.
        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Payment Performance CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildVendorPaymentPerformanceReport();
        if (report.Rows.Count == 0)
        {
            StatusMessage = "There are no payment-performance rows to export.";
            return;
        }

        // The name uses the UTC date in yyyy-MM-dd form, so close to midnight it can differ from
        // the user's local date.
        var fileName = $"Payment_Performance_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // await using disposes the destination whether the export finishes or throws.
        // ConfigureAwait(true) keeps the continuations on the captured context, where
        // StatusMessage is set.
        await using var destination = await PickCsvDestinationAsync(fileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Payment Performance CSV export cancelled.";
            return;
        }

        // Rows stays empty here because the formatted rows are passed to ExportAsync separately.
        // When vendor PII is hidden, Vendor is listed as a PII column; when it is visible, the
        // list is empty.
        var tableData = new TableData
        {
            Headers = ["Vendor", "Invoices", "$ Outstanding", "Total $ Cleared", "Avg Days to Clearing", "% Majority Cleared < 30 Days", "Risk"],
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            PiiColumns = IsVendorPiiVisible ? [] : ["Vendor"]
        };

        // Values are formatted with the invariant culture so the separators do not follow the
        // user's locale; for example, 1234.5 with N2 gives "1,234.50". PercentFastPayments is on a
        // 0 to 100 scale, while P2 multiplies by 100, hence the division: 87.5 becomes 0.875,
        // which prints as "87.50 %".
        var rows = report.Rows.Select(row => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
        {
            // The vendor name goes in unchanged. Masking is left to the export call, which
            // receives PiiColumns and IsVendorPiiVisible.
            ["Vendor"] = row.Vendor,
            ["Invoices"] = row.InvoiceCount.ToString("N0", CultureInfo.InvariantCulture),
            ["$ Outstanding"] = row.OutstandingAmount.ToString("N2", CultureInfo.InvariantCulture),
            ["Total $ Cleared"] = row.TotalCleared.ToString("N2", CultureInfo.InvariantCulture),
            ["Avg Days to Clearing"] = row.AverageDaysToClear.ToString("N1", CultureInfo.InvariantCulture),
            ["% Majority Cleared < 30 Days"] = (row.PercentFastPayments / 100m).ToString("P2", CultureInfo.InvariantCulture),
            ["Risk"] = row.RiskLevel
        }).ToList();

        await _csvExportService.ExportAsync(tableData, rows, destination, IsVendorPiiVisible, cancellationToken).ConfigureAwait(true);
        // The count uses N0, so 1200 rows read "1,200".
        StatusMessage = $"Exported {rows.Count:N0} payment-performance rows to CSV.";
    }

    /// <summary>
    /// Joins the two CsvExportProfile version labels with fixed role text, and is rebuilt on each
    /// read.
    /// </summary>
    public string CsvExportSummary =>
        $"{CsvExportProfile.ModelVersion}. {CsvExportProfile.PiiMaskingPolicyVersion}. Leadership, Finance, Admin, and PM roles can export masked or full-detail CSV files depending on PII visibility. PM stays on the project landing page and only enters protected workflows, diagnostics, logs, and exports after Admin grants Protected PM Security Access.";

    /// <summary>
    /// Applies one review change to the shared state. When suppression is set, it toggles the
    /// finding's pattern: the pattern is removed if the finding is suppressed and added otherwise,
    /// and no review is recorded. In all other cases the review is stored under the finding's key
    /// through the indexer, replacing any earlier entry for that key.
    /// </summary>
    private static void ProcessChangeReviewSelection(ReviewState state, ref SetPatternAndReview args, ref SelectedReviewTarget target)
    {
        if (args.suppression)
        {
            if (target.selected.Suppressed)
                state.Patterns.Remove(target.selected.Finding.Pattern);
            else
                state.Patterns.Add(target.selected.Finding.Pattern);

            return;
        }

        state.Reviews[target.selected.Finding.Key] = target.review;
    }
}
