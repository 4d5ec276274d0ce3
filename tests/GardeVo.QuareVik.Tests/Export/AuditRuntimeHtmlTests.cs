using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.Tests.Export;

/// <summary>
/// The offline audit viewer the view model's BuildAuditHtml (MainWindowViewModel.3.cs) wraps.
/// Data goes in as it does there; the envelope is sealed as ProtectStandaloneReportJson
/// (MainWindowViewModel.19.cs) seals it.
/// </summary>
public sealed class AuditRuntimeHtmlTests
{
    private const string AuditJson = """{"tables":{"Contacts":{"headers":["Name","Email"],"piiColumns":["Email"],"rows":[{"Name":"Acme <Co>","Email":"a@acme.test"}]}},"timeline":null,"snapshotLabels":[],"helpArticles":[]}""";

    [Fact]
    public void StandalonePage_HoldsTheInjectedDataAndReadsIt()
    {
        var html = BuildAuditHtml(AuditJson, encrypted: false);

        // One document: the resource continues the head the view model opens and closes the page.
        Assert.Single(Regex.Matches(html, "<html", RegexOptions.IgnoreCase));
        Assert.Single(Regex.Matches(html, "</head>", RegexOptions.IgnoreCase));
        Assert.EndsWith("</html>", html.TrimEnd());
        Assert.Contains("window.__STANDALONE_REPORT_DATA__=" + AuditJson.Replace("<", "\\u003c"), html);
        Assert.Contains("show(window.__STANDALONE_REPORT_DATA__", html);
        Assert.Contains("pkg.tables", html);
        Assert.DoesNotMatch("<script[^>]+src=", html);
    }

    [Fact]
    public void ProtectedPage_HoldsTheSealedDataAndExpiryAndDecryptsWithTheSameParameters()
    {
        var sealedJson = Seal(AuditJson, "correct horse", "2030-01-31");
        var html = BuildAuditHtml(sealedJson, encrypted: true);

        Assert.Contains("window.__ENCRYPTED_PAYLOAD__=" + sealedJson, html);
        Assert.Contains("\"expiry\":\"2030-01-31\"", html);
        Assert.DoesNotContain("a@acme.test", html);

        // The page's WebCrypto call must match the sealing: PBKDF2-SHA256 at 600000 iterations, a
        // 256-bit AES-GCM key, the 128-bit tag at the end of the ciphertext.
        var unseal = Regex.Match(html, @"async function unseal\(sealed,password\)\{.*?\n\}", RegexOptions.Singleline).Value;
        Assert.Contains("name:'PBKDF2',salt:bytes(sealed.salt),iterations:600000,hash:'SHA-256'", unseal);
        Assert.Contains("{name:'AES-GCM',length:256}", unseal);
        Assert.Contains("{name:'AES-GCM',iv:bytes(sealed.iv),tagLength:128},key,bytes(sealed.ciphertext)", unseal);
        Assert.Contains("new TextEncoder().encode(password)", unseal);

        // Expiry: refused after the end of the day the view model writes, checked before decrypting.
        Assert.Contains("new Date()>new Date(expiry+'T23:59:59.999Z')", html);
        Assert.Matches(@"if\(expired\(sealed\.expiry\)\)\{[^}]*return;\}\s*try\{show\(await unseal", html);
    }

    private static string BuildAuditHtml(string json, bool encrypted)
    {
        using var stream = typeof(DocumentAttachmentExportService).Assembly.GetManifestResourceStream("GardeVo.QuareVik.App.Data.audit-runtime.html.gz")
            ?? throw new InvalidOperationException("Offline audit viewer is unavailable.");
        using var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress));
        var placeholder = encrypted ? "__ENCRYPTED_PAYLOAD__" : "__STANDALONE_REPORT_DATA__";
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>QuareVik Offline Audit</title>" +
            "<script>window." + placeholder + "=" + json.Replace("<", "\\u003c", StringComparison.Ordinal) + ";</script>" + reader.ReadToEnd();
    }

    private static string Seal(string json, string passphrase, string expiry)
    {
        var plain = Encoding.UTF8.GetBytes(json);
        var salt = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(12);
        var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 600000, HashAlgorithmName.SHA256, 32);
        var sealedBytes = new byte[plain.Length + 16];
        using (var aes = new AesGcm(key, 16))
        {
            aes.Encrypt(iv, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length));
        }

        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        return JsonSerializer.Serialize(new { Ciphertext = Convert.ToBase64String(sealedBytes), Salt = Convert.ToBase64String(salt), Iv = Convert.ToBase64String(iv), Expiry = expiry, AllowExport = (bool?)null }, options);
    }
}
