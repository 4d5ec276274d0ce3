using System.Security.Cryptography;
using System.Text.Json;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Seals a package payload with a passphrase and opens it again. The key is derived with
/// PBKDF2-SHA256 from the passphrase and a random 16-byte salt; the payload JSON is encrypted
/// with AES-256-GCM under a random 12-byte nonce, so the 16-byte tag also detects any change to
/// the file.
/// </summary>
public sealed class ProtectedPackageService
{
    private const int CurrentVersion = 1;
    private const int DefaultIterations = 600_000;
    // Bounds the work a file can ask for, so a damaged or hostile package cannot stall the app.
    private const int MinIterations = 100_000;
    private const int MaxIterations = 10_000_000;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    private static readonly JsonSerializerOptions PayloadJsonOptions = new(JsonSerializerDefaults.Web);

    public ProtectedPackageEnvelope Protect(ProtectedPackagePayload payload, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);

        var plainText = JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJsonOptions);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, DefaultIterations, HashAlgorithmName.SHA256, KeySize);
        var cipherText = new byte[plainText.Length];
        var tag = new byte[TagSize];
        try
        {
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Encrypt(nonce, plainText, cipherText, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainText);
        }

        return new ProtectedPackageEnvelope
        {
            Version = CurrentVersion,
            Iterations = DefaultIterations,
            Salt = Convert.ToBase64String(salt),
            Nonce = Convert.ToBase64String(nonce),
            Tag = Convert.ToBase64String(tag),
            Ciphertext = Convert.ToBase64String(cipherText)
        };
    }

    /// <summary>
    /// A wrong passphrase or a changed file throws CryptographicException, bad Base64
    /// FormatException, an unknown version or damaged header InvalidOperationException, and
    /// payload JSON that does not fit JsonException: the exceptions the open command reports.
    /// </summary>
    public ProtectedPackagePayload Unprotect(ProtectedPackageEnvelope envelope, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        if (envelope.Version != CurrentVersion)
        {
            throw new InvalidOperationException($"Protected package version {envelope.Version} is not supported.");
        }

        var salt = Convert.FromBase64String(envelope.Salt);
        var nonce = Convert.FromBase64String(envelope.Nonce);
        var tag = Convert.FromBase64String(envelope.Tag);
        var cipherText = Convert.FromBase64String(envelope.Ciphertext);
        if (envelope.Iterations is < MinIterations or > MaxIterations || nonce.Length != NonceSize || tag.Length != TagSize)
        {
            throw new InvalidOperationException("Protected package header is damaged.");
        }

        var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, envelope.Iterations, HashAlgorithmName.SHA256, KeySize);
        var plainText = new byte[cipherText.Length];
        try
        {
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Decrypt(nonce, cipherText, tag, plainText);
            return JsonSerializer.Deserialize<ProtectedPackagePayload>(plainText, PayloadJsonOptions)
                ?? throw new InvalidOperationException("Protected package is empty.");
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw new CryptographicException("The passphrase is wrong or the package has been changed.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainText);
        }
    }
}
