/*
 * Builds the extra information shown for a selected record: readable attachment sizes, the version
 * history across batch snapshots, links to related records in other tables, and a matched
 * attachment file path. It also picks each table row's background colour and builds the paths of
 * the app's settings files. Version history is looked up in _currentBatchTimeline by section and
 * by the key from BatchTimelineRecordKey. Related links search CurrentReportData tables through
 * IdentityFields. Row colours are chosen in order: snapshot-compare status, then per-section
 * colour rules, then the default for the current theme.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Both notified properties depend on the selected record's attachments, so bindings to the
    /// flag and to the count label update together.
    /// </summary>
    private void NotifySelectedRecordAttachmentsChanged()
    {
        OnPropertyChanged(nameof(HasSelectedRecordAttachments));
        OnPropertyChanged(nameof(SelectedRecordAttachmentCountLabel));
    }

    /// <summary>
    /// Zero and negative sizes give a placeholder instead of "0 B".
    /// </summary>
    private static string FormatAttachmentSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "Size unavailable";
        }

        string[] units = ["B", "KB", "MB", "GB"];
        double size = bytes;
        var unitIndex = 0;
        // Divides by 1024 until the size is under 1024 or the largest unit is reached. For
        // example, 1536 bytes gives "1.5 KB". Sizes above the GB range stay in GB, so 2 TB shows
        // as "2048 GB".
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        return $"{size:0.#} {units[unitIndex]}";
    }

    private void PopulateSelectedRecordVersionHistory(
        string sectionName,
        IReadOnlyDictionary<string, string> row)
    {
        // Resets the flag and summary first, so every early return leaves the "no history" state.
        HasSelectedRecordVersionHistory = false;
        SelectedRecordVersionHistorySummary = "No version history for this record.";

        if (_currentBatchTimeline is null || !_currentBatchTimeline.TryGetValue(sectionName, out var byRecord))
        {
            return;
        }

        var recordKey = BatchTimelineRecordKey(row);
        // A single version has nothing to compare, so history only appears when there are two or
        // more versions.
        if (recordKey is null || !byRecord.TryGetValue(recordKey, out var versions) || versions.Count <= 1)
        {
            return;
        }

        // Sorts snapshot labels by ordinal string order. Chronological order therefore holds only
        // for labels whose text sorts the same way as their dates.
        var ordered = versions.OrderBy(version => version.Snapshot, StringComparer.Ordinal).ToList();
        // Pairs each version with the one before it; the first version gets null as its
        // predecessor. Entries are appended, so any earlier entries in
        // SelectedRecordVersionHistory stay unless cleared before this call.
        for (var index = 0; index < ordered.Count; index++)
        {
            SelectedRecordVersionHistory.Add(new RecordVersionHistoryViewModel(
                ordered[index],
                index == 0 ? null : ordered[index - 1]));
        }

        HasSelectedRecordVersionHistory = true;
        SelectedRecordVersionHistorySummary =
            $"{ordered.Count:N0} versions from {ordered[0].Snapshot} to {ordered[^1].Snapshot}.";
    }

    /// <summary>
    /// Builds the key that groups one record's rows across snapshots. The first identity field with
    /// a non-blank value wins, giving "field:value".
    /// </summary>
    internal static string? BatchTimelineRecordKey(IReadOnlyDictionary<string, string> row)
    {
        foreach (var field in BatchTimelineIdentityFields)
        {
            var value = Value(row, field);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return field + ":" + value;
            }
        }

        // With no identity value, joins up to five non-blank values whose keys and values don't
        // start with '_'. For example, a row {Name: "Acme", _snapshot: "x"} gives "hash:Acme". The
        // values are taken in the row's enumeration order, and a NUL separates them.
        var fallbackValues = row
            .Where(pair => !pair.Key.StartsWith('_'))
            .Select(pair => pair.Value)
            .Where(value => !string.IsNullOrWhiteSpace(value) && !value.StartsWith('_'))
            .Take(5)
            .ToList();

        return fallbackValues.Count == 0
            ? null
            : "hash:" + string.Join('\0', fallbackValues);
    }

    private void PopulateRelatedRecordLinks(IReadOnlyDictionary<string, string> row)
    {
        // The parent link is added first, so it comes before field-based links in
        // RelatedRecordLinks.
        if (row.TryGetValue("ParentSection", out var parentSection)
            && row.TryGetValue("ParentId", out var parentIdentity)
            && !string.IsNullOrWhiteSpace(parentSection)
            && !string.IsNullOrWhiteSpace(parentIdentity))
        {
            AddRelatedRecordLink("Parent record", parentSection, parentIdentity);
        }

        // Each mapped field with a non-blank value links into its target section;
        // AddRelatedRecordLink drops duplicates.
        foreach (var (field, targetSection) in FieldToSectionMap)
        {
            if (row.TryGetValue(field, out var identityValue)
                && !string.IsNullOrWhiteSpace(identityValue))
            {
                AddRelatedRecordLink(field, targetSection, identityValue);
            }
        }
    }

    /// <summary>
    /// Links only the first row in the target table whose identity field equals identityValue
    /// (ordinal comparison). A missing table or no match adds nothing.
    /// </summary>
    private void AddRelatedRecordLink(string label, string sectionName, string identityValue)
    {
        if (!CurrentReportData.Tables.TryGetValue(sectionName, out var table))
        {
            return;
        }

        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var candidate = table.Rows[rowIndex];
            var matches = IdentityFields.Any(field =>
                candidate.TryGetValue(field, out var value)
                && string.Equals(value, identityValue, StringComparison.Ordinal));

            if (!matches)
            {
                continue;
            }

            // If that row is already linked, for example as both parent and a mapped field, the
            // first label kept is the one that stays.
            if (RelatedRecordLinks.Any(link =>
                    link.SectionName == sectionName && link.RowIndex == rowIndex))
            {
                return;
            }

            RelatedRecordLinks.Add(new RelatedRecordLinkViewModel(
                label,
                sectionName,
                rowIndex,
                BuildRecordSummary(candidate)));
            return;
        }
    }

    private static string BuildRecordSummary(IReadOnlyDictionary<string, string> row)
    {
        // Human-readable fields are tried first, in this order, before falling back to raw
        // identity values and then a fixed label.
        foreach (var field in new[] { "Name", "ContactName", "InvoiceNumber", "CreditNoteNumber", "ReceiptNumber", "Code", "Description" })
        {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        foreach (var field in IdentityFields)
        {
            if (row.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "Related record";
    }

    /// <summary>
    /// Returns a matched attachment file path only while the Attachments section is selected; in
    /// every other case it returns an empty string.
    /// </summary>
    private string ResolveAttachmentPath(IReadOnlyDictionary<string, string> row)
    {
        if (_selectedSection?.Name != "Attachments")
        {
            return "";
        }

        // The ID fields are tried in order, and the first one found in _attachmentMatches gives
        // the path.
        foreach (var field in new[] { "XeroId", "Id", "AttachmentID", "AttachmentId" })
        {
            if (row.TryGetValue(field, out var value) &&
                _attachmentMatches.TryGetValue(value, out var path))
            {
                return path;
            }
        }

        return "";
    }
}

#region Other

public partial class MainWindowViewModel
{
    /// <summary>
    /// Sorting uses the same resolved value that the table cell shows, so the sort order matches
    /// what the user sees.
    /// </summary>
    private string SortValue(IReadOnlyDictionary<string, string> row, string header) =>
        ResolveTableCellValue(row, header);

    /// <summary>
    /// Every settings file sits directly under GetAppDataRoot, so the environment override moves
    /// all of them together.
    /// </summary>
    private static string GetWorkspaceRoot() =>
        Path.Combine(GetAppDataRoot(), "Workspaces");

    private static string GetRecentWorkspacesPath() =>
        Path.Combine(GetAppDataRoot(), "recent-workspaces.json");

    private static string GetSavedSearchesPath() =>
        Path.Combine(GetAppDataRoot(), "saved-searches.json");

    private static string GetAppLinkSettingsPath() =>
        Path.Combine(GetAppDataRoot(), "app-links.json");

    private static string GetEmailTemplateSettingsPath() =>
        Path.Combine(GetAppDataRoot(), "email-template.json");

    private static string GetMenuPreferencesPath() =>
        Path.Combine(GetAppDataRoot(), "menu-preferences.json");

    private static string GetOnboardingPreferencesPath() =>
        Path.Combine(GetAppDataRoot(), "onboarding-preferences.json");

    private static string GetStandaloneExportStatePath() =>
        Path.Combine(GetAppDataRoot(), "standalone-export.json");

    private static string GetAppearancePreferencesPath() =>
        Path.Combine(GetAppDataRoot(), "appearance.json");

    private string ResolveRowBackground(string sectionName, IReadOnlyDictionary<string, string> row)
    {
        // A snapshot-compare colour takes precedence over colour coding. In greyscale mode it is
        // replaced by the neutral row colour.
        var snapshotBackground = ResolveSnapshotCompareRowBackground(row);
        if (!string.IsNullOrWhiteSpace(snapshotBackground))
        {
            return IsGreyscaleMode ? ResolveGreyscaleRowBackground() : snapshotBackground;
        }

        if (!IsRowColorCodingEnabled)
        {
            return ResolveDefaultTableRowBackground();
        }

        if (!TryGetRowColorRule(sectionName, out var fieldName, out var valueColors) ||
            !row.TryGetValue(fieldName, out var value))
        {
            return ResolveDefaultTableRowBackground();
        }

        // The field value is trimmed, so surrounding whitespace doesn't stop a colour lookup.
        var normalizedValue = value.Trim();
        if (!valueColors.TryGetValue(normalizedValue, out var color))
        {
            return ResolveDefaultTableRowBackground();
        }

        return IsGreyscaleMode ? ResolveGreyscaleRowBackground() : ResolveThemeTableColor(color);
    }

    private string ResolveSnapshotCompareRowBackground(IReadOnlyDictionary<string, string> row)
    {
        if (!IsSnapshotCompareMode ||
            !row.TryGetValue("_snapshotCompare", out var status))
        {
            return "";
        }

        // In compare mode, "modified" rows from snapshot A show blue and rows from the other
        // snapshot show amber. An unknown status returns an empty string, so the row falls through
        // to the normal colour rules.
        return status switch
        {
            "added" => ResolveThemeTableColor("#ECFDF5"),
            "removed" => ResolveThemeTableColor("#FEF2F2"),
            "modified" => string.Equals(Value(row, "_snapshot"), SelectedSnapshotCompareA, StringComparison.Ordinal)
                ? ResolveThemeTableColor("#EFF6FF")
                : ResolveThemeTableColor("#FFFBEB"),
            "unchanged" => ResolveGreyscaleRowBackground(),
            _ => ""
        };
    }

    /// <summary>
    /// The theme name is compared case-insensitively, so "dark" also counts as dark.
    /// </summary>
    private bool IsEffectiveDarkTheme =>
        string.Equals(EffectiveAppearanceTheme, "Dark", StringComparison.OrdinalIgnoreCase);

    private string ResolveDefaultTableRowBackground() =>
        IsEffectiveDarkTheme ? "#0F172A" : "#FFFFFF";

    private string ResolveGreyscaleRowBackground() =>
        IsEffectiveDarkTheme ? "#172238" : "#F8FAFC";

    private string ResolveChangedCellBackground() =>
        IsEffectiveDarkTheme ? "#3A2F05" : "#FEF3C7";

    /// <summary>
    /// Maps each light palette colour to its dark counterpart when the dark theme is active. Any
    /// colour not listed falls back to the dark neutral colour.
    /// </summary>
    private string ResolveThemeTableColor(string lightColor) =>
        IsEffectiveDarkTheme
            ? lightColor switch
            {
                "#EFF6FF" => "#0B2B58",
                "#FEF2F2" => "#3B1119",
                "#ECFDF5" => "#063F2E",
                "#FFFBEB" => "#3A2F05",
                "#F8FAFC" => "#172238",
                "#FEF3C7" => "#3A2F05",
                _ => "#172238"
            }
            : lightColor;

    /// <summary>
    /// Colour rules exist for four sections only; every other section returns false and gets the
    /// default background.
    /// </summary>
    private static bool TryGetRowColorRule(
        string sectionName,
        out string fieldName,
        out IReadOnlyDictionary<string, string> valueColors)
    {
        fieldName = "";
        valueColors = EmptyRowColorValues;
        switch (sectionName)
        {
            case "BankTransactions":
                fieldName = "Type";
                valueColors = BankTransactionRowColors;
                return true;
            case "Invoices":
                fieldName = "Type";
                valueColors = InvoiceRowColors;
                return true;
            case "CreditNotes":
                fieldName = "Type";
                valueColors = CreditNoteRowColors;
                return true;
            case "Payments":
                fieldName = "PaymentType";
                valueColors = PaymentRowColors;
                return true;
            default:
                return false;
        }
    }

    private static string GetAppDataRoot()
    {
        // A non-blank GARDEVO_QUAREVIK_APPDATA overrides the per-user local application data
        // folder.
        var configuredRoot = Environment.GetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA");
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            return configuredRoot;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GardeVo",
            "QuareVik");
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Replaces each character that is invalid in file names with '-', then trims dashes and
        // spaces from both ends. For example, "/" becomes "-" and then "", so the result falls
        // back to "workspace".
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Trim('-', ' ');
        return string.IsNullOrWhiteSpace(sanitized) ? "workspace" : sanitized;
    }
}
#endregion
