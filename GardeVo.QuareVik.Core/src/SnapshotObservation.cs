/*
 * An immutable positional record holding one snapshot's id, label, date text and index.
 */
namespace GardeVo.QuareVik.Core;

public sealed record SnapshotObservation(
    string Id,
    string Label,
    string Date,
    int Index);
