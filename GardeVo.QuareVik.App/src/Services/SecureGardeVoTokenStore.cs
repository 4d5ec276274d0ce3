using System.Security.Cryptography;
using System.Text.Json;
using GardeVo.QuareVik.Core.Configuration;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Keeps the GardeVo partner token set encrypted at rest with AES-256-GCM under the program's
/// data folder (GARDEVO_QUAREVIK_APPDATA overrides it). The key is a random 32-byte file beside
/// the tokens; on Linux and macOS both files are created readable by their owner only.
/// </summary>
public sealed class SecureGardeVoTokenStore(string? directory)
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    // Bound into the tag, so the key cannot open a file sealed for another purpose.
    private static readonly byte[] Purpose = "GardeVo.QuareVik.PartnerTokens.v1"u8.ToArray();
    private readonly string _directory = directory ?? AppDataPaths.FromEnvironment().Root;

    private string TokensPath => Path.Combine(_directory, "gardevo-partner-tokens.bin");
    private string KeyPath => Path.Combine(_directory, "gardevo-partner-tokens.key");

    public async Task<GardeVoPartnerTokenSet?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(TokensPath) || !File.Exists(KeyPath)) return null;
        var sealedBytes = await File.ReadAllBytesAsync(TokensPath, cancellationToken);
        var key = await File.ReadAllBytesAsync(KeyPath, cancellationToken);
        var plainText = new byte[Math.Max(0, sealedBytes.Length - NonceSize - TagSize)];
        try
        {
            if (sealedBytes.Length < NonceSize + TagSize) return null;
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize),
                sealedBytes.AsSpan(NonceSize, TagSize), plainText, Purpose);
            return JsonSerializer.Deserialize<GardeVoPartnerTokenSet>(plainText);
        }
        catch (CryptographicException)
        {
            // A changed key or token file cannot be opened; it counts as signed out, so the next
            // sign-in starts afresh.
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainText);
        }
    }

    public async Task SaveAsync(GardeVoPartnerTokenSet tokens, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_directory);
        if (!File.Exists(KeyPath)) await WriteOwnerOnlyAsync(KeyPath, RandomNumberGenerator.GetBytes(KeySize), cancellationToken);
        var key = await File.ReadAllBytesAsync(KeyPath, cancellationToken);
        var plainText = JsonSerializer.SerializeToUtf8Bytes(tokens);
        var sealedBytes = new byte[NonceSize + TagSize + plainText.Length];
        try
        {
            RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, NonceSize));
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Encrypt(sealedBytes.AsSpan(0, NonceSize), plainText, sealedBytes.AsSpan(NonceSize + TagSize),
                sealedBytes.AsSpan(NonceSize, TagSize), Purpose);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainText);
        }
        await WriteOwnerOnlyAsync(TokensPath, sealedBytes, cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        File.Delete(TokensPath);
        return Task.CompletedTask;
    }

    internal static async Task WriteOwnerOnlyAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        await using var stream = new FileStream(path, options);
        await stream.WriteAsync(content, cancellationToken);
    }
}
