namespace GardeVo.QuareVik.Reports;

/// <summary>
///     A single payment or stock journal, reconstructed from the raw DBF rows by pairing the header
///     table with the item table on the header id. Generic by design: any company data set
///     that exposes journals in this shape is auditable the same way.
/// </summary>
public sealed record AuditJournal(
    string Section,                          // e.g. "Hotovost" (cash), "Banka" (bank), "Skladove pohyby" (stock)
    int Index,                               // stable ordinal within the section's combined list
    string Id,                               // source identifier (Vysoffid / Skddoklid), preferred dedupe key
    string Number,                           // document number
    string Date,                             // top DATUM column; STORNO already normalised to DatStorno
    string Source,                           // optional source/issuer column (Desdok / ZakNazev)
    IReadOnlyDictionary<string, string> Record,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Lines);
