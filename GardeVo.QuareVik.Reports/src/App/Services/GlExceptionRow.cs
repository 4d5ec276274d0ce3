namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// One general-ledger journal line flagged with one or more exception types, plus the section and
/// row it came from.
/// </summary>
public sealed record GlExceptionRow(
    string JournalNumber,
    string JournalDate,
    string AccountCode,
    string AccountName,
    string Description,
    string Reference,
    string SourceType,
    decimal Amount,
    IReadOnlyList<string> ExceptionTypes,
    string Severity,
    string SourceSection,
    int RowIndex);

/// <summary>
/// Rows and the severity counts cover the rows passing every filter; CountsByType covers the rows
/// in the date range before the search and type filters; TotalDetected counts every flagged line.
/// </summary>
public sealed record GlExceptionReport(
    IReadOnlyList<GlExceptionRow> Rows,
    int TotalDetected,
    int HighCount,
    int MediumCount,
    int InfoCount,
    IReadOnlyDictionary<string, int> CountsByType);

public sealed record GlExceptionTypeInfo(string Type, string Label);
