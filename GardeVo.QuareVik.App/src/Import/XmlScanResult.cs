namespace GardeVo.QuareVik.Import;

/// <summary>
/// What a scan found before import. A partial scan checked only the opening slice of a large file,
/// so its section list and counts are empty.
/// </summary>
public sealed record XmlScanResult
{
    public required bool IsValidXml { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>The offending source line with a caret under the error position.</summary>
    public string? Diagnostic { get; init; }

    public bool Partial { get; init; }

    public string RootTag { get; init; } = "";

    /// <summary>Sections in document order, including those with no records.</summary>
    public IReadOnlyList<XmlScanSection> Sections { get; init; } = [];

    public int TotalRecords { get; init; }

    public bool HasAttachments { get; init; }

    /// <summary>Known Xero sections the file does not contain.</summary>
    public IReadOnlyList<string> MissingSections { get; init; } = [];
}

/// <summary>IsKnown is false for a section outside the known Xero backup sections.</summary>
public sealed record XmlScanSection(string Name, int Count, bool IsKnown);
