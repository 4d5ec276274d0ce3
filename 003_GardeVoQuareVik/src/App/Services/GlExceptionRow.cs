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
