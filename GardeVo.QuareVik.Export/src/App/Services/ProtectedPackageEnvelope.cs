namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// The file form of a protected package: the AES-256-GCM ciphertext of the JSON payload and what
/// is needed, besides the passphrase, to derive the key and decrypt it. Binary values are
/// Base64. Every member is required, so a file missing one fails to deserialize.
/// </summary>
public sealed record ProtectedPackageEnvelope
{
    public required int Version { get; init; }

    /// <summary>PBKDF2-SHA256 iteration count used to derive the key from the passphrase.</summary>
    public required int Iterations { get; init; }

    public required string Salt { get; init; }

    public required string Nonce { get; init; }

    public required string Tag { get; init; }

    public required string Ciphertext { get; init; }
}
