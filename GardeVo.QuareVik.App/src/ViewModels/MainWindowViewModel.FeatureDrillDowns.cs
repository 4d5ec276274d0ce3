/*
 * Gathers the label-to-value detail maps shown when a report row is drilled into, and sends bank
 * summary and trial balance rows to the shared report drill-down. Transaction trail details
 * flatten a chain and one of its nodes into a single map. Timeline details add a rendered
 * narrative sentence. Amounts are formatted with two decimals under the invariant culture, and a
 * value record describes one attachment-browser file.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Storage.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Bank summary and trial balance rows both end in OpenReportDrillDown, so a change there
    /// affects both drill-downs.
    /// </summary>
    private void OpenBankSummaryDrillDown(BankSummaryAccountViewModel account)
    {
        OpenReportDrillDown(account);
    }

    private void OpenTrialBalanceDrillDown(TrialBalanceAccountViewModel account)
    {
        OpenReportDrillDown(account);
    }

    /// <summary>
    /// Item1 is the whole chain and Item2 one node in it; the "Chain" and "Node" key prefixes keep
    /// the two levels apart. For example, an amount of 1234.5 becomes "1,234.50", and a status of
    /// "pending" becomes "Pending".
    /// </summary>
    private IReadOnlyDictionary<string, string> CreateTransactionTrailDetails((TransactionChain, TransactionChainNode) row)
    {
        return new Dictionary<string, string>
        {
            ["View Mode"] = SelectedTransactionTrailViewMode,
            ["Chain Status"] = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(row.Item1.Status),
            ["Chain Type"] = TransactionTrailTypeLabel(row.Item1.ChainType),
            ["Detailed Type"] = row.Item1.DetailedType,
            ["Root Section"] = row.Item1.RootSection,
            ["Root Ref"] = row.Item1.RootLabel,
            ["Contact"] = row.Item1.ContactName,
            ["Chain Date"] = row.Item1.Date,
            ["Chain Amount"] = row.Item1.TotalAmount.ToString("N2", CultureInfo.InvariantCulture),
            ["Currency"] = row.Item1.Currency,
            ["Missing Links"] = row.Item1.Missing.Count == 0 ? string.Empty : string.Join("; ", row.Item1.Missing.Select(link => link.Description)),
            ["Node Section"] = row.Item2.Section,
            ["Node Ref"] = row.Item2.Label,
            ["Node Date"] = row.Item2.Date,
            ["Node Amount"] = row.Item2.Amount.ToString("N2", CultureInfo.InvariantCulture),
            ["Node Status"] = row.Item2.Status
        };
    }

    /// <summary>
    /// The Sentence entry comes from RenderNarrativeSentence for the same event, so it matches the
    /// rendered timeline text.
    /// </summary>
    private IReadOnlyDictionary<string, string> CreateBatchTimelineDetails(NarrativeTimelineEvent timelineEvent)
    {
        return new Dictionary<string, string>
        {
            ["Timestamp"] = timelineEvent.Timestamp,
            ["Section"] = timelineEvent.Section,
            ["Identifier"] = timelineEvent.Identifier,
            ["Contact"] = timelineEvent.ContactName,
            ["Event Type"] = timelineEvent.EventTypeLabel,
            ["Source"] = timelineEvent.Source,
            ["Sentence"] = RenderNarrativeSentence(timelineEvent)
        };
    }

    /// <summary>
    /// A readonly record struct, so two instances are equal when all seven fields are equal.
    /// </summary>
    private readonly record struct AttachmentBrowserFile(
        string Section,
        string ParentName,
        string FileName,
        string MimeType,
        long ContentLength,
        string XeroId,
        string? LocalPath);
}
