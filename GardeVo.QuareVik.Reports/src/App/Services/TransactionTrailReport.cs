namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Aggregated transaction trail analysis report.
/// </summary>
public sealed record TransactionTrailReport(
    IReadOnlyList<TransactionChain> Chains,
    int TotalChains,
    int CompleteChains,
    int PartialChains,
    int OrphanedChains,
    decimal TotalValue,
    IReadOnlyDictionary<string, int> StatusCounts,
    IReadOnlyDictionary<string, int> TypeCounts);

/// <summary>
/// A single transaction chain made of linked document nodes.
/// </summary>
public sealed record TransactionChain(
    string Id,
    string RootSection,
    string RootLabel,
    string? ContactName,
    string ContactId,
    IReadOnlyList<TransactionChainNode> Nodes,
    decimal TotalAmount,
    string Currency,
    string Status,
    string Date,
    TransactionChainClassification Classification,
    IReadOnlyList<TransactionMissingLink> Missing)
{
    /// <summary>
    /// Forwards to Classification, so chain type stays a single value on the classification record
    /// and cannot drift from a separate copy. Classification is not null-checked here, so reading
    /// this property throws if the record was built with null.
    /// </summary>
    public string ChainType => Classification.ChainType;
    /// <summary>
    /// Same forwarding as ChainType; DetailedType always reflects whatever Classification currently
    /// holds.
    /// </summary>
    public string DetailedType => Classification.DetailedType;
}

/// <summary>
/// Classification metadata for a transaction chain.
/// </summary>
public sealed record TransactionChainClassification(
    string ChainType,
    string DetailedType);

/// <summary>
/// A single node in a transaction chain.
/// </summary>
public sealed record TransactionChainNode(
    string Section,
    int RowIndex,
    string Label,
    string? Id,
    string? Date,
    decimal Amount,
    string Status);
