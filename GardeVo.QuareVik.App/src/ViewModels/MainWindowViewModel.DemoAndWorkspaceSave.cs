/*
 * Part of the main window view model that builds an in-memory demo dataset, saves imported report
 * data as encrypted workspaces, and keeps settings stored in those workspaces in step with the UI.
 * A section import goes through LoadSectionImportResultAsync, which saves a new encrypted
 * workspace and stores its database path and passphrase in shared fields. It then loads the data
 * and updates the recent list. Later writes reopen the store with those same two fields and return
 * early when either is blank, so they only take effect once a workspace is current. These writes
 * cover privacy flags, batch summaries and the attachment folder. The recent-workspace list is
 * kept most-recent-first, with no duplicate paths, and capped at MaxRecentWorkspaces.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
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
    /// Builds a fixed dataset whose tables refer to one another, so views that join tables have
    /// matching rows. The invoice, payment, attachment and history rows all point at the same
    /// invoice ID, and the invoice's ContactID matches the single contact row. Every value is a
    /// string, including amounts, counts and line items. A new instance is returned on each call.
    /// </summary>
    private static ReportData BuildDemoReportData()
    {
        // Ordinal comparison makes table lookups case-sensitive, so callers must use the exact
        // section names, such as "Attachments".
        var tables = new Dictionary<string, TableData>(StringComparer.Ordinal)
        {
            ["OrganisationDetails"] = new TableData
            {
                Headers = ["XeroOrganisationName", "CountryCode", "BaseCurrency"],
                Rows =
                [
                    new Dictionary<string, string?>
                    {
                        ["XeroOrganisationName"] = "Demo Company",
                        ["CountryCode"] = "AU",
                        ["BaseCurrency"] = "AUD"
                    }
                ],
                PiiColumns = []
            },
            ["Contacts"] = new TableData
            {
                Headers = ["ContactID", "Name", "EmailAddress"],
                Rows =
                [
                    new Dictionary<string, string?>
                    {
                        // In this table Name and EmailAddress are flagged as PII columns, while
                        // ContactID is not.
                        ["ContactID"] = "contact-demo-1",
                        ["Name"] = "Acme Demo Pty Ltd",
                        ["EmailAddress"] = "accounts@acmedemo.example"
                    }
                ],
                PiiColumns = ["Name", "EmailAddress"]
            },
            ["Invoices"] = new TableData
            {
                Headers = ["InvoiceID", "XeroId", "InvoiceNumber", "Type", "Status", "ContactID", "ContactName", "Date", "DueDate", "Total", "AmountDue", "UpdatedDateUTC", "InvoiceLineItems"],
                Rows =
                [
                    new Dictionary<string, string?>
                    {
                        // Both ID columns carry the same value. InvoiceLineItems holds a JSON
                        // array in a single cell, and its AccountCode matches the Sales account
                        // row below.
                        ["InvoiceID"] = "invoice-demo-1",
                        ["XeroId"] = "invoice-demo-1",
                        ["InvoiceNumber"] = "INV-DEMO-001",
                        ["Type"] = "ACCREC",
                        ["Status"] = "AUTHORISED",
                        ["ContactID"] = "contact-demo-1",
                        ["ContactName"] = "Acme Demo Pty Ltd",
                        ["Date"] = "2026-06-01",
                        ["DueDate"] = "2026-06-15",
                        ["Total"] = "1200.00",
                        ["AmountDue"] = "0.00",
                        ["UpdatedDateUTC"] = "2026-06-03T10:00:00Z",
                        ["InvoiceLineItems"] = "[{\"Description\":\"Demo consulting\",\"Quantity\":\"1\",\"UnitAmount\":\"1200.00\",\"LineAmount\":\"1200.00\",\"AccountCode\":\"200\"}]"
                    }
                ],
                PiiColumns = ["ContactName"]
            },
            ["Payments"] = new TableData
            {
                Headers = ["PaymentID", "InvoiceID", "PaymentType", "Status", "Date", "Amount", "Reference"],
                Rows =
                [
                    new Dictionary<string, string?>
                    {
                        // The payment amount equals the invoice Total and the invoice's AmountDue
                        // is zero, so the demo invoice reads as fully paid.
                        ["PaymentID"] = "payment-demo-1",
                        ["InvoiceID"] = "invoice-demo-1",
                        ["PaymentType"] = "ACCRECPAYMENT",
                        ["Status"] = "AUTHORISED",
                        ["Date"] = "2026-06-10",
                        ["Amount"] = "1200.00",
                        ["Reference"] = "Demo bank receipt"
                    }
                ],
                PiiColumns = []
            },
            ["Accounts"] = new TableData
            {
                Headers = ["AccountID", "Code", "Name", "Type", "Class"],
                Rows =
                [
                    new Dictionary<string, string?>
                    {
                        // Codes 090 and 200 are the account codes used by the journal lines and by
                        // the invoice line item.
                        ["AccountID"] = "account-bank",
                        ["Code"] = "090",
                        ["Name"] = "Business Bank",
                        ["Type"] = "BANK",
                        ["Class"] = "ASSET"
                    },
                    new Dictionary<string, string?>
                    {
                        ["AccountID"] = "account-sales",
                        ["Code"] = "200",
                        ["Name"] = "Sales",
                        ["Type"] = "REVENUE",
                        ["Class"] = "REVENUE"
                    }
                ],
                PiiColumns = []
            },
            ["JournalLines"] = new TableData
            {
                Headers = ["JournalID", "JournalNumber", "JournalDate", "AccountCode", "AccountName", "Description", "NetAmount"],
                Rows =
                [
                    new Dictionary<string, string?>
                    {
                        // Two journal lines: one against the sales code and one against the bank
                        // code, each carrying the invoice total as NetAmount.
                        ["JournalID"] = "journal-demo-1",
                        ["JournalNumber"] = "1",
                        ["JournalDate"] = "2026-06-01",
                        ["AccountCode"] = "200",
                        ["AccountName"] = "Sales",
                        ["Description"] = "Demo invoice revenue",
                        ["NetAmount"] = "1200.00"
                    },
                    new Dictionary<string, string?>
                    {
                        ["JournalID"] = "journal-demo-2",
                        ["JournalNumber"] = "2",
                        ["JournalDate"] = "2026-06-10",
                        ["AccountCode"] = "090",
                        ["AccountName"] = "Business Bank",
                        ["Description"] = "Demo invoice payment",
                        ["NetAmount"] = "1200.00"
                    }
                ],
                PiiColumns = []
            },
            ["Attachments"] = new TableData
            {
                Headers = ["AttachmentID", "ParentSection", "ParentId", "FileName", "MimeType", "ContentLength"],
                Rows =
                [
                    new Dictionary<string, string?>
                    {
                        // ParentSection and ParentId together tie this attachment to the demo
                        // invoice; ContentLength is text like every other value.
                        ["AttachmentID"] = "attachment-demo-1",
                        ["ParentSection"] = "Invoices",
                        ["ParentId"] = "invoice-demo-1",
                        ["FileName"] = "INV-DEMO-001.pdf",
                        ["MimeType"] = "application/pdf",
                        ["ContentLength"] = "2048"
                    }
                ],
                PiiColumns = []
            },
            ["HistoryAndNotes"] = new TableData
            {
                Headers = ["ParentSection", "ParentId", "DateUTC", "Changes", "Details", "User"],
                Rows =
                [
                    new Dictionary<string, string?>
                    {
                        // Linked to the demo invoice through the same ParentSection and ParentId
                        // pair as the attachment row.
                        ["ParentSection"] = "Invoices",
                        ["ParentId"] = "invoice-demo-1",
                        ["DateUTC"] = "2026-06-03T10:00:00Z",
                        ["Changes"] = "Updated",
                        ["Details"] = "Demo invoice approved for payment.",
                        ["User"] = "demo.user@example.com"
                    }
                ],
                PiiColumns = []
            }
        };

        // Only Tables is set, so any other ReportData members keep their defaults.
        return new ReportData { Tables = tables };
    }

    /// <summary>
    /// Returns a short XML document that mirrors part of the demo data: the organisation, one
    /// contact and one invoice. It is a raw string literal, so each line's indentation is trimmed
    /// to the column of the closing quotes.
    /// </summary>
    private static string BuildDemoSourceXml() =>
        """
        <?xml version="1.0" encoding="utf-8"?>
        <Backup>
          <OrganisationDetails><XeroOrganisationName>Demo Company</XeroOrganisationName></OrganisationDetails>
          <Contacts><Contact><ContactID>contact-demo-1</ContactID><Name>Acme Demo Pty Ltd</Name></Contact></Contacts>
          <Invoices><Invoice><InvoiceID>invoice-demo-1</InvoiceID><InvoiceNumber>INV-DEMO-001</InvoiceNumber><Type>ACCREC</Type><Status>AUTHORISED</Status></Invoice></Invoices>
        </Backup>
        """;

    /// <summary>
    /// Thin wrapper that passes its arguments on in SaveAsNewWorkspaceCoreAsync's parameter order.
    /// The optional parameters let callers name only the ones they need; snapshotCount defaults to
    /// 0.
    /// </summary>
    private async Task<WorkspaceSaveResult> SaveEncryptedWorkspaceAsync(
        ReportData reportData,
        string displayName,
        string sourceFileName,
        CancellationToken cancellationToken,
        string? sourceLocalPath = null,
        string? sourceXml = null,
        string? importKind = null,
        int snapshotCount = 0,
        string? latestImportSummary = null)
    {
        return await SaveAsNewWorkspaceCoreAsync(
            displayName,
            sourceFileName,
            importKind,
            snapshotCount,
            latestImportSummary,
            reportData,
            sourceLocalPath,
            sourceXml,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the privacy flags from workspace metadata into the bound properties. A null metadata,
    /// or null flag values, turns both flags off.
    /// </summary>
    private void ApplyWorkspacePrivacyPreferences(WorkspaceMetadata? metadata)
    {
        // The flag marks these assignments as coming from a load, so
        // QueueWorkspacePrivacyPreferencesSave returns early instead of writing the values
        // straight back to the store.
        _isApplyingWorkspacePrivacyPreferences = true;
        try
        {
            IsPiiVisible = metadata?.IsPiiVisible ?? false;
            IsPrivacyNoticeAcknowledged = metadata?.IsPrivacyNoticeAcknowledged ?? false;
        }
        finally
        {
            // Reset in finally so that an exception thrown by a property setter cannot leave
            // saving turned off for good.
            _isApplyingWorkspacePrivacyPreferences = false;
        }
    }

    /// <summary>
    /// Starts a background save of the privacy flags only when a workspace path and passphrase are
    /// set and the database file still exists. Otherwise the change stays in memory only.
    /// </summary>
    private void QueueWorkspacePrivacyPreferencesSave()
    {
        if (_isApplyingWorkspacePrivacyPreferences
            || string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath)
            || string.IsNullOrWhiteSpace(_currentWorkspacePassphrase)
            || !File.Exists(_currentWorkspaceDatabasePath))
        {
            return;
        }

        // The task is discarded, so the caller does not wait for it.
        // SaveWorkspacePrivacyPreferencesAsync reports the expected IO, access and
        // invalid-operation errors itself through StatusMessage.
        _ = SaveWorkspacePrivacyPreferencesAsync();
    }

    private async Task SaveWorkspacePrivacyPreferencesAsync()
    {
        // Path and passphrase are copied to locals first, so the same pair is checked and then
        // used to open the store.
        var databasePath = _currentWorkspaceDatabasePath;
        var passphrase = _currentWorkspacePassphrase;
        if (string.IsNullOrWhiteSpace(databasePath)
            || string.IsNullOrWhiteSpace(passphrase)
            || !File.Exists(databasePath))
        {
            return;
        }

        try
        {
            // The store is disposed asynchronously at the end of the try block, after the metadata
            // write.
            await using var store = await EncryptedWorkspaceStore.OpenAsync(databasePath, passphrase).ConfigureAwait(false);
            // If the store has no metadata yet, a new record named after the current WorkspaceName
            // is created, so the flags can still be saved.
            var metadata = await store.LoadMetadataAsync().ConfigureAwait(false)
                ?? WorkspaceMetadata.Create(WorkspaceName);
            // The with expression keeps every other metadata field and replaces only the two flags
            // and UpdatedAt, which is taken in UTC.
            await store.SaveMetadataAsync(metadata with
            {
                IsPiiVisible = IsPiiVisible,
                IsPrivacyNoticeAcknowledged = IsPrivacyNoticeAcknowledged,
                UpdatedAt = DateTimeOffset.UtcNow
            }).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only IO, access and invalid-operation exceptions are caught here; any other
            // exception type ends up in the discarded task.
            StatusMessage = $"Could not save workspace privacy settings: {exception.Message}";
        }
    }

    /// <summary>
    /// Removes every key in ImportWorkspaceSettingKeys before writing, so values from an earlier
    /// import do not survive. A null or blank path or XML leaves that key absent rather than
    /// storing an empty value.
    /// </summary>
    private static async Task ReplaceImportSettingsAsync(EncryptedWorkspaceStore store, string? sourceLocalPath, string? sourceXml, CancellationToken cancellationToken)
    {
        foreach (var key in ImportWorkspaceSettingKeys)
        {
            await store.RemoveSettingAsync(key, cancellationToken).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(sourceLocalPath))
        {
            await store.SetSettingAsync("source.localPath", sourceLocalPath, cancellationToken).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(sourceXml))
        {
            await store.SetSettingAsync("source.xml", sourceXml, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Saves a batch import summary as settings in the current workspace. It returns without
    /// writing when no workspace path or passphrase is set.
    /// </summary>
    private async Task PersistBatchSummaryAsync(BatchImportResult result, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) || string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(
            _currentWorkspaceDatabasePath,
            _currentWorkspacePassphrase,
            cancellationToken).ConfigureAwait(false);

        // Observations, snapshots and the timeline are stored as JSON text. The two counts are
        // stored as plain integers in text.
        await store.SetSettingAsync("batch.observations", JsonSerializer.Serialize(result.Observations), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("batch.snapshots", JsonSerializer.Serialize(result.Snapshots), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("batch.timelineSections", result.Timeline.Count.ToString(), cancellationToken).ConfigureAwait(false);
        // Counts the versions across all records in all sections. Example: one section with two
        // records holding 3 and 1 versions, plus a second section with one record of 2 versions,
        // gives 6, while batch.timelineSections is 2.
        await store.SetSettingAsync(
            "batch.recordVersions",
            result.Timeline.Values.Sum(section => section.Values.Sum(versions => versions.Count)).ToString(),
            cancellationToken).ConfigureAwait(false);
        // The full timeline is written last, in the shape that DeserializeBatchTimeline reads
        // back.
        await store.SetSettingAsync("batch.timeline", JsonSerializer.Serialize(result.Timeline), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the read-only timeline from JSON text. Null, blank, JSON null or malformed JSON all
    /// return null instead of throwing.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>? DeserializeBatchTimeline(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            var timeline = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<RecordVersion>>>>(value);
            // Both dictionary levels are rebuilt with explicit ordinal comparers and cast to the
            // read-only interface types the callers expect.
            return timeline?.ToDictionary(
                section => section.Key,
                section => (IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>)section.Value.ToDictionary(
                    record => record.Key,
                    record => (IReadOnlyList<RecordVersion>)record.Value,
                    StringComparer.Ordinal),
                StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns a section import into a saved workspace. If no tables came through, it reports errors
    /// and stops. Otherwise it saves the workspace, stores its path and passphrase in the shared
    /// fields, builds the summary text and loads the data.
    /// </summary>
    private async Task LoadSectionImportResultAsync(SectionImportResult result, string workspaceName, string sourceName, CancellationToken cancellationToken)
    {
        if (result.Data.TableCount == 0)
        {
            var errors = result.Results
                .Where(item => !string.IsNullOrWhiteSpace(item.Error))
                .Select(item => $"{item.Section}: {item.Error}")
                .ToList();

            // Example: three failed sections give a message that lists only the first two, joined
            // by "; ". With no errors at all, the import is reported as having found no records.
            StatusMessage = errors.Count == 0
                ? $"{workspaceName} found no importable records."
                : $"{workspaceName} failed. {string.Join("; ", errors.Take(2))}";
            return;
        }

        // The workspace name is also passed as the import kind, no source XML is passed, and the
        // summary text counts the imported sections.
        var workspace = await SaveEncryptedWorkspaceAsync(
            result.Data,
            workspaceName,
            sourceName,
            cancellationToken,
            sourceXml: null,
            importKind: workspaceName,
            snapshotCount: 1,
            latestImportSummary: $"{result.Data.TableCount:N0} sections imported from {sourceName}");

        // These two fields must be set before PersistBatchSummaryAsync,
        // PersistAttachmentFolderAsync or the privacy save can write to this workspace.
        _currentWorkspaceDatabasePath = workspace.DatabasePath;
        _currentWorkspacePassphrase = workspace.Passphrase;

        // Example: files with counts 10, 0 and 5, where the 10-row file has 4 line items, give two
        // imported files and 4 merged items. Any file with a non-blank error counts as skipped,
        // even if it also has rows.
        var importedFiles = result.Results.Where(item => item.Count > 0).ToList();
        var skipped = result.Results.Count(item => !string.IsNullOrWhiteSpace(item.Error));
        var mergedLineItems = importedFiles.Sum(item => item.LineItemCount);
        SectionImportSummary = $"{result.Data.TotalRows:N0} records across {result.Data.TableCount:N0} sections";
        if (mergedLineItems > 0)
        {
            SectionImportSummary += $" with {mergedLineItems:N0} invoice line items merged";
        }

        if (skipped > 0)
        {
            SectionImportSummary += $"; {skipped:N0} files skipped";
        }

        // Shows the data under the saved display name, then adds it to the recent list and selects
        // the default navigation item.
        LoadReportData(result.Data, workspace.Metadata.DisplayName, $"Encrypted workspace saved: {Path.GetFileName(workspace.DatabasePath)}");
        AddRecentWorkspace(workspace.Metadata, workspace.DatabasePath);
        SelectNavigationItem(_defaultItem);
        StatusMessage = $"{workspaceName} imported {result.Data.TableCount:N0} sections and {result.Data.TotalRows:N0} records.";
    }

    /// <summary>
    /// Each input gets a factory that returns the picked file's Content when invoked.
    /// </summary>
    private static IReadOnlyList<SectionImportInput> ToSectionInputs(IReadOnlyList<PickedSectionImportFile> pickedFiles) =>
        pickedFiles.Select(file => new SectionImportInput(file.FileName, () => file.Content)).ToList();

    /// <summary>
    /// Records the linked attachment folder and its match counts in the current workspace. It
    /// returns without writing when no workspace path or passphrase is set.
    /// </summary>
    private async Task PersistAttachmentFolderAsync(AttachmentLinkResult result, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_currentWorkspaceDatabasePath) || string.IsNullOrWhiteSpace(_currentWorkspacePassphrase))
        {
            return;
        }

        await using var store = await EncryptedWorkspaceStore.OpenAsync(
            _currentWorkspaceDatabasePath,
            _currentWorkspacePassphrase,
            cancellationToken).ConfigureAwait(false);

        await store.SetSettingAsync("attachments.folderPath", result.FolderPath, cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("attachments.matchedFiles", result.MatchedFiles.ToString(), cancellationToken).ConfigureAwait(false);
        await store.SetSettingAsync("attachments.attachmentRows", result.AttachmentRows.ToString(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Restores a saved folder link. A null or blank path does nothing. A path that no longer
    /// exists keeps its name on screen with a relink note. An existing folder is linked again, and
    /// its matches update the dependent views.
    /// </summary>
    private void RestoreAttachmentFolder(string? folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                LinkedAttachmentFolder = Path.GetFileName(folderPath);
                AttachmentLinkSummary = $"Previously linked folder is unavailable: {folderPath}.";
                // WorkspaceMetrics index 2 is the slot this code uses for attachment status, so
                // the list must hold at least three entries.
                WorkspaceMetrics[2].Note = "Attachment folder needs relinking";
            }

            return;
        }

        // Linking runs against the currently loaded data, so the matches reflect the rows in view
        // now.
        var result = LinkCurrentAttachmentFolder(folderPath);
        _attachmentMatches = result.Matches;
        LinkedAttachmentFolder = Path.GetFileName(folderPath);
        AttachmentLinkSummary = $"{result.MatchedFiles:N0} of {result.AttachmentRows:N0} attachment rows matched in {folderPath}.";
        WorkspaceMetrics[2].Value = $"{result.MatchedFiles:N0}/{result.AttachmentRows:N0}";
        WorkspaceMetrics[2].Note = "Attachment files matched locally";
        // The three refreshes run after _attachmentMatches is replaced, so they read the new
        // matches.
        RefreshSelectedRecord();
        RefreshAttachmentComplianceReport();
        RefreshDocumentAttachmentExportPreview();
    }

    /// <summary>
    /// Links a folder against only the attachment rows in the current view. If the data has no
    /// Attachments table, the whole report is passed unchanged. CurrentReportData must not be null
    /// here.
    /// </summary>
    private AttachmentLinkResult LinkCurrentAttachmentFolder(string folderPath)
    {
        if (!CurrentReportData!.Tables.TryGetValue("Attachments", out var attachments))
        {
            return _attachmentFolderLinker.LinkFolder(CurrentReportData, folderPath);
        }

        // Builds a report that holds only an Attachments table, whose rows come from
        // CurrentViewRows. The linker therefore sees just those rows and none of the other tables.
        var visibleScopedAttachments = attachments with { Rows = CurrentViewRows("Attachments", attachments) };
        var reportData = new ReportData
        {
            Tables = new Dictionary<string, TableData>(StringComparer.Ordinal)
            {
                ["Attachments"] = visibleScopedAttachments
            }
        };

        return _attachmentFolderLinker.LinkFolder(reportData, folderPath);
    }

    /// <summary>
    /// Adds a saved workspace to the recent list, with a summary built from its metadata and a
    /// fixed location text.
    /// </summary>
    private void AddRecentWorkspace(WorkspaceMetadata metadata, string databasePath)
    {
        AddRecentWorkspace(
            metadata.DisplayName,
            databasePath,
            BuildRecentWorkspaceSummary(metadata),
            "Stored locally on this Mac");
    }

    /// <summary>
    /// Keeps one entry per database path, matched ordinally and so case-sensitively. An existing
    /// entry is removed and a new one inserted at the top, then the oldest entries are trimmed to
    /// MaxRecentWorkspaces. Example: with a limit of 5 and 5 entries, reopening the third moves it
    /// to the front with no trimming, while adding a new path drops the last one.
    /// </summary>
    private void AddRecentWorkspace(string displayName, string databasePath, string? summary = null, string? locationText = null)
    {
        var existing = RecentWorkspaces.FirstOrDefault(item => string.Equals(item.DatabasePath, databasePath, StringComparison.Ordinal));
        if (existing is not null)
        {
            RecentWorkspaces.Remove(existing);
        }

        RecentWorkspaces.Insert(0, new RecentWorkspaceViewModel(displayName, databasePath, summary, locationText));
        while (RecentWorkspaces.Count > MaxRecentWorkspaces)
        {
            RecentWorkspaces.RemoveAt(RecentWorkspaces.Count - 1);
        }

        // The list is saved after every call, including one that only reorders it.
        SaveRecentWorkspaces();
    }
}
