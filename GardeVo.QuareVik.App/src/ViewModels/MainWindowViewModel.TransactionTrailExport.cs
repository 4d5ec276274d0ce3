/*
 * Writes the transaction trail report to a CSV file the user picks, with one row for each node of
 * each chain. Before any file is chosen, the export stops if the permission check fails, if no
 * save picker is attached, or if there are no rows. Chain-level values are copied onto every node
 * row, and the finished table and rows go to the CSV export service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The awaits use ConfigureAwait(true), so each continuation resumes on the captured context,
    /// where StatusMessage is then set.
    /// </summary>
    internal async Task ExportTransactionTrailAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureProtectedPermission(_protectedPackagePermissions.AllowCsvExports, "Transaction Trail CSV export"))
        {
            return;
        }

        if (PickCsvDestinationAsync is null)
        {
            StatusMessage = "Transaction Trail CSV export is unavailable until the desktop save picker is attached.";
            return;
        }

        var report = BuildTransactionTrailReport();
        // Flattening example: a chain with three nodes and another with two give five rows, and a
        // chain with no nodes gives none.
        var rows = report.Chains
            .SelectMany(chain => chain.Nodes.Select(node => new
            {
                Chain = chain,
                Node = node
            }))
            .ToList();
        // Checked before the picker opens, so an empty report never prompts for a destination.
        if (rows.Count == 0)
        {
            StatusMessage = "There are no transaction trail rows to export.";
            return;
        }

        var defaultFileName = $"Transaction_Trail_Export_{DateTimeOffset.UtcNow:yyyy-MM-dd}.csv";
        // A null destination means the picker was cancelled; otherwise the stream is disposed when
        // the method returns.
        await using var destination = await PickCsvDestinationAsync(defaultFileName, cancellationToken).ConfigureAwait(true);
        if (destination is null)
        {
            StatusMessage = "Transaction Trail CSV export cancelled.";
            return;
        }

        // Contact is marked as a PII column only while PII is hidden; the export service also
        // receives IsPiiVisible.
        var table = new TableData
        {
            Headers =
            [
                "View Mode",
                "Chain Status",
                "Chain Type",
                "Detailed Type",
                "Root Section",
                "Root Ref",
                "Contact",
                "Chain Date",
                "Chain Amount",
                "Currency",
                "Missing Links",
                "Node Section",
                "Node Ref",
                "Node Date",
                "Node Amount",
                "Node Status"
            ],
            Rows = [],
            PiiColumns = IsPiiVisible ? [] : ["Contact"]
        };
        // Amounts use invariant N2, so 1234.5 becomes "1,234.50"; ToTitleCase turns a status such
        // as "open" into "Open"; missing links are joined with "; ", or left empty when there are
        // none.
        var exportRows = rows.Select(row => new Dictionary<string, string>
        {
            ["View Mode"] = SelectedTransactionTrailViewMode,
            ["Chain Status"] = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(row.Chain.Status),
            ["Chain Type"] = TransactionTrailTypeLabel(row.Chain.ChainType),
            ["Detailed Type"] = row.Chain.DetailedType,
            ["Root Section"] = row.Chain.RootSection,
            ["Root Ref"] = row.Chain.RootLabel,
            ["Contact"] = row.Chain.ContactName,
            ["Chain Date"] = row.Chain.Date,
            ["Chain Amount"] = row.Chain.TotalAmount.ToString("N2", CultureInfo.InvariantCulture),
            ["Currency"] = row.Chain.Currency,
            ["Missing Links"] = row.Chain.Missing.Count == 0
                ? ""
                : string.Join("; ", row.Chain.Missing.Select(link => link.Description)),
            ["Node Section"] = row.Node.Section,
            ["Node Ref"] = row.Node.Label,
            ["Node Date"] = row.Node.Date,
            ["Node Amount"] = row.Node.Amount.ToString("N2", CultureInfo.InvariantCulture),
            ["Node Status"] = row.Node.Status
        }).ToList();

        await _csvExportService.ExportAsync(table, exportRows, destination, IsPiiVisible, cancellationToken).ConfigureAwait(true);
        // The reported count is the number of flattened node rows, not the number of chains.
        StatusMessage = $"Exported {exportRows.Count:N0} transaction trail rows to CSV.";
    }
}
