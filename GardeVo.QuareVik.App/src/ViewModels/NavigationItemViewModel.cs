/*
 * Describes one navigation entry: its key, title and description, an observable badge and
 * selection flag, and a path string for its icon. An explicit icon path wins over the key.
 * Otherwise the icon comes from a key-to-path table, which shares a glyph among related keys and
 * falls back to a plain square for unknown keys.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class NavigationItemViewModel(
    string key,
    string title,
    string description,
    string badge = "",
    string iconPath = "") : ObservableObject
{
    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Description { get; } = description;
    /// <summary>
    /// A null, empty or whitespace iconPath falls back to the key lookup, so passing " " behaves
    /// like omitting it.
    /// </summary>
    public string IconPath { get; } = string.IsNullOrWhiteSpace(iconPath)
        ? IconPathForKey(key)
        : iconPath;
    /// <summary>
    /// This is an ordinal, case-sensitive match on the key.
    /// </summary>
    public bool IsDataTablesNavigator => string.Equals(Key, "data-tables", StringComparison.Ordinal);

    /// <summary>
    /// Badge is observable, so it can change after construction and notify the view; it starts as
    /// the constructor value, which is empty by default.
    /// </summary>
    [ObservableProperty]
    public partial string Badge { get; set; } = badge;

    /// <summary>
    /// The paths use M, L, H, V, C, A and Z commands (move, line, horizontal, vertical, curve, arc,
    /// close). Keys must match exactly, including case, or they get the default square.
    /// </summary>
    private static string IconPathForKey(string key) => key switch
    {
        "financial-dashboard" => "M 4 4 H 10 V 10 H 4 Z M 14 4 H 20 V 10 H 14 Z M 4 14 H 10 V 20 H 4 Z M 14 14 H 20 V 20 H 14 Z",
        "import-data" or "import-xml" or "csv-import" or "batch-import" or "xml-section-import" => "M 12 3 V 15 M 7 8 L 12 3 L 17 8 M 4 17 V 20 H 20 V 17",
        "export-report-json" or "plain-standalone" => "M 12 3 V 15 M 7 10 L 12 15 L 17 10 M 4 18 V 21 H 20 V 18",
        "purge" => "M 4 6 H 20 M 9 6 V 4 H 15 V 6 M 7 6 L 8 21 H 16 L 17 6",
        "protected-export" => "M 7 10 V 7 A 5 5 0 0 1 17 7 V 10 M 5 10 H 19 V 21 H 5 Z",
        "feature-analysis" => "M 12 3 A 9 9 0 1 0 12 21 A 9 9 0 1 0 12 3 M 12 11 V 17 M 12 7 H 12.1",
        "changelog" => "M 7 4 H 17 M 7 8 H 17 M 7 12 H 15 M 5 3 H 19 V 21 H 5 Z",
        "file-attachment-report" => "M 8 12 L 14 6 A 3 3 0 0 1 18 10 L 10 18 A 4 4 0 0 1 4 12 L 12 4",
        "payments" => "M 12 3 V 21 M 17 7 H 9.5 A 3 3 0 0 0 9.5 13 H 14.5 A 3 3 0 0 1 14.5 19 H 7",
        "transaction-trail" => "M 7 7 H 17 M 7 17 H 17 M 7 7 A 3 3 0 1 0 7 13 H 17 A 3 3 0 1 1 17 17",
        "general-ledger" => "M 5 4 H 19 V 20 H 5 Z M 9 4 V 20 M 5 8 H 19",
        "gl-exceptions" => "M 12 3 L 22 20 H 2 Z M 12 9 V 14 M 12 17 H 12.1",
        "payment-performance" => "M 4 19 C 7 14 10 16 12 11 C 14 6 17 8 20 4 M 4 21 H 20",
        "narrative" => "M 5 5 H 19 V 17 H 8 L 5 20 Z M 8 9 H 16 M 8 13 H 14",
        "back-dated" => "M 12 6 V 12 L 16 14 M 4 12 A 8 8 0 1 0 6 6 M 4 6 V 12 H 10",
        "chain-fractures" => "M 9 7 H 7 A 5 5 0 0 0 7 17 H 9 M 15 7 H 17 A 5 5 0 0 1 17 17 H 15 M 8 12 H 11 M 13 12 H 16",
        "tracking-usage" => "M 5 5 H 19 V 19 H 5 Z M 8 9 H 16 M 8 13 H 13 M 8 17 H 15",
        "bank-summary" or "aged-receivables" or "sales" or "aged-payables" or "balance-sheet"
            or "trial-balance" or "profit-and-loss" => "M 4 19 H 20 M 7 16 V 10 M 12 16 V 5 M 17 16 V 8",
        "advanced-search" => "M 10 4 A 6 6 0 1 0 10 16 A 6 6 0 1 0 10 4 M 15 15 L 21 21",
        "org-details" => "M 4 21 V 7 L 12 3 L 20 7 V 21 M 8 21 V 13 H 16 V 21",
        "cc-metadata" or "data-tables" => "M 4 6 C 4 4 20 4 20 6 V 18 C 20 20 4 20 4 18 Z M 4 6 V 12 C 4 14 20 14 20 12 M 4 12 V 18",
        "history-notes" => "M 5 4 H 19 V 20 H 5 Z M 8 8 H 16 M 8 12 H 16 M 8 16 H 13",
        "xml-viewer" => "M 8 8 L 4 12 L 8 16 M 16 8 L 20 12 L 16 16 M 14 6 L 10 18",
        "settings" => "M 12 8 A 4 4 0 1 0 12 16 A 4 4 0 1 0 12 8 M 12 2 V 5 M 12 19 V 22 M 4.9 4.9 L 7 7 M 17 17 L 19.1 19.1 M 2 12 H 5 M 19 12 H 22 M 4.9 19.1 L 7 17 M 17 7 L 19.1 4.9",
        "feedback" => "M 5 5 H 19 V 17 H 8 L 5 20 Z M 8 9 H 16 M 8 13 H 13",
        "help-index" or "help-instructions" or "technical-note" or "privacy" => "M 12 3 A 9 9 0 1 0 12 21 A 9 9 0 1 0 12 3 M 9.5 9 A 2.5 2.5 0 0 1 14.5 9 C 14.5 12 12 11.5 12 14 M 12 17 H 12.1",
        _ => "M 5 5 H 19 V 19 H 5 Z"
    };

    /// <summary>
    /// Selection is set from outside, and the generated property raises change notices when it
    /// changes.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
