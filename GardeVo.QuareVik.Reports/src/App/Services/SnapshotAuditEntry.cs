using System.Text.Json.Serialization;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// One recorded change to a field of a snapshot record.
/// </summary>
public sealed record SnapshotAuditEntry(
	string  Section,
	string  Record,
	string  Observation,
	string  Kind,
	string  Field,
	string? Before,
	string? After,
	string? EventDate,
	int     ObservationIndex)
{
	// true for a row read from a source system's own change log.
	public bool SourceReportedEdit { get; init; }

	/// <summary>
	/// This property is not serialized, so after a JSON round trip RecordKey comes back as its
	/// empty default.
	/// </summary>
	[JsonIgnore]
	public string RecordKey { get; init; } = "";
}
