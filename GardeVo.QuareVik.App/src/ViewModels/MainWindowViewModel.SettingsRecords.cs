/*
 * Turns a transaction-chain row or a narrative timeline event into a dictionary of display strings
 * keyed by column label. It also maps a record version to its snapshot's position and parses date
 * text. The rest is small private records that carry search specs, workspace save results, recent
 * workspaces, links, email templates and menu pins.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using SystemUri = System.Uri;
using IdentityTokenResponse = Duende.IdentityModel.Client.TokenResponse;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Merges chain-level and node-level fields into one flat row, so each node of a chain repeats
    /// the same chain values. Amounts use invariant "N2", so 1234.5 becomes "1,234.50". ToTitleCase
    /// turns "partially paid" into "Partially Paid" but leaves an all-caps word such as "OPEN"
    /// unchanged.
    /// </summary>
    private IReadOnlyDictionary<string, string?> TransactionChainFilterValues((TransactionChain Chain, TransactionChainNode Node) row)
    {
        return new Dictionary<string, string?>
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
            ["Missing Links"] = row.Chain.Missing.Count == 0 ? "" : string.Join("; ", row.Chain.Missing.Select(link => link.Description)),
            ["Node Section"] = row.Node.Section,
            ["Node Ref"] = row.Node.Label,
            ["Node Date"] = row.Node.Date,
            ["Node Amount"] = row.Node.Amount.ToString("N2", CultureInfo.InvariantCulture),
            ["Node Status"] = row.Node.Status
        };
    }

    /// <summary>
    /// The "Sentence" entry holds the text from RenderNarrativeSentence, so a match on it is a
    /// match on that rendered text.
    /// </summary>
    private IReadOnlyDictionary<string, string?> NarrativeTimelineFilterValues(NarrativeTimelineEvent timelineEvent)
    {
        return new Dictionary<string, string?>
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
    /// Returns -1 when the version's snapshot has no entry in _snapshotPositions.
    /// </summary>
    private int AttachmentSnapshotPosition(RecordVersion version)
    {
        return _snapshotPositions.GetValueOrDefault(version.Snapshot, -1);
    }

    private sealed record SectionSearchSpec(string Label, string Placeholder, IReadOnlyList<string> Fields)
    {
        /// <summary>
        /// A single shared instance with blank label and placeholder and no fields.
        /// </summary>
        public static SectionSearchSpec Empty { get; } = new("", "", Array.Empty<string>());
    }

    private sealed record WorkspaceSaveResult(string DatabasePath, string? Passphrase, WorkspaceMetadata Metadata);
    private sealed record RecentWorkspaceItem(string DisplayName, string DatabasePath, string? Summary = null, string? LocationText = null);
    private sealed record AppLinkSettingsItem(string RegistrationUrl, string GardeVoHomeUrl);
    private sealed record EmailTemplateSettingsItem(string Subject, string Body);
    private sealed record MenuPreferencesItem(bool Pinned);

    /// <summary>
    /// AssumeUniversal reads text that has no offset as UTC, so a bare date becomes midnight at
    /// +00:00. Null or unparsable text returns false with date left at its default.
    /// </summary>
    internal static bool TryParseLocalDateOffset(string? text, out DateTimeOffset date)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date);
}
