/*
 * Imports a small XML backup through the view model and exports the audit viewer as a standalone
 * HTML page, once plain and once passphrase-protected, then inspects the page text. ExportAsync
 * wires each desktop delegate to an in-memory stream or a fixed answer, and Injected pulls the
 * JSON assigned to a window property out of an inline script. The plain test checks how the data
 * is embedded and escaped. The protected test rebuilds the decryption in .NET with the parameters
 * the page's script uses, so the sealing and the page's unsealing are held to the same settings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Tests.Data;

namespace GardeVo.QuareVik.Tests.Export;

/// <summary>
/// The offline audit viewer pages the view model writes for a small imported backup.
/// </summary>
[Collection(nameof(ServerStubTests))]
public sealed class AuditRuntimeHtmlTests : IDisposable
{
    /// <summary>
    /// The contact name is XML-escaped, so after parsing it holds real angle brackets, which the
    /// HTML escaping checks look for; the email address is the marker that must not appear in the
    /// protected page.
    /// </summary>
    private const string Backup = """
        <Backup>
          <Contacts><Contact><ContactID>c1</ContactID><Name>Acme &lt;Co&gt;</Name><EmailAddress>a@acme.test</EmailAddress></Contact></Contacts>
        </Backup>
        """;

    private readonly string _root = Directory.CreateTempSubdirectory("quarevik-audit-").FullName;
    private readonly string? _previousRoot = Environment.GetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA");

    /// <summary>
    /// Points the view model's app data at this test's temporary folder; the previous value, read
    /// in the field initializer, is restored in Dispose.
    /// </summary>
    public AuditRuntimeHtmlTests() => Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _previousRoot);
        Directory.Delete(_root, recursive: true);
    }

    private static async Task<string> ExportAsync(bool encrypted)
    {
        var page = new MemoryStream();
        var viewModel = new MainWindowViewModel
        {
            PickXmlFileAsync = _ => Task.FromResult<PickedXmlFile?>(new PickedXmlFile("acme.xml", "/tmp/acme.xml", new MemoryStream(Encoding.UTF8.GetBytes(Backup)))),
            PickDocumentDestinationAsync = (_, _, _, _, _) => Task.FromResult<Stream?>(page),
            RequestProtectedExportPassphraseAsync = _ => Task.FromResult<string?>("correct horse"),
            ProtectedStandaloneExpiryDate = "2030-01-31"
        };
        await viewModel.ImportXmlCommand.ExecuteAsync(null);
        // Both export commands take the viewer name as their parameter, and the same destination
        // stream receives the page either way.
        await (encrypted ? viewModel.ExportProtectedStandaloneHtmlCommand : viewModel.ExportStandaloneHtmlCommand).ExecuteAsync("audit");
        return Encoding.UTF8.GetString(page.ToArray());
    }

    /// <summary>
    /// Captures lazily from the assignment to the first ';&lt;/script&gt;' after it, with
    /// Singleline so the JSON may span lines; if nothing matches, the empty capture makes
    /// JsonDocument.Parse throw and the test fails.
    /// </summary>
    private static JsonElement Injected(string html, string placeholder) =>
        JsonDocument.Parse(Regex.Match(html, "window\\." + placeholder + "=(.*?);</script>", RegexOptions.Singleline).Groups[1].Value).RootElement;

    [Fact]
    public async Task StandalonePage_HoldsTheInjectedDataAndReadsIt()
    {
        var html = await ExportAsync(encrypted: false);

        // One document: the resource continues the head the view model opens and closes the page.
        Assert.Single(Regex.Matches(html, "<html", RegexOptions.IgnoreCase));
        Assert.Single(Regex.Matches(html, "</head>", RegexOptions.IgnoreCase));
        Assert.EndsWith("</html>", html.TrimEnd());
        // The program's JSON escapes "<" and ">", so the data cannot close the script early.
        Assert.Contains("Acme \\u003CCo\\u003E", html);
        Assert.DoesNotContain("Acme <Co>", html);
        // Parsing the injected JSON undoes the escaping, so the stored name has its angle brackets
        // again.
        var contacts = Injected(html, "__STANDALONE_REPORT_DATA__").GetProperty("tables").GetProperty("Contacts");
        Assert.Equal("Acme <Co>", contacts.GetProperty("rows")[0].GetProperty("Name").GetString());
        Assert.Contains("show(window.__STANDALONE_REPORT_DATA__", html);
        Assert.Contains("pkg.tables", html);
        // Every script must be inline; any script tag with a src attribute fails this match.
        Assert.DoesNotMatch("<script[^>]+src=", html);
    }

    [Fact]
    public async Task ProtectedPage_HoldsTheSealedDataAndExpiryAndDecryptsWithTheSameParameters()
    {
        var html = await ExportAsync(encrypted: true);

        var sealedJson = Injected(html, "__ENCRYPTED_PAYLOAD__");
        Assert.Equal("2030-01-31", sealedJson.GetProperty("expiry").GetString());
        // The email exists only inside the sealed payload, never as clear text in the page.
        Assert.DoesNotContain("a@acme.test", html);

        // The page's WebCrypto call must match the sealing: PBKDF2-SHA256 at 600000 iterations, a
        // 256-bit AES-GCM key, the 128-bit tag at the end of the ciphertext.
        var unseal = Regex.Match(html, @"async function unseal\(sealed,password\)\{.*?\n\}", RegexOptions.Singleline).Value;
        Assert.Contains("name:'PBKDF2',salt:bytes(sealed.salt),iterations:600000,hash:'SHA-256'", unseal);
        Assert.Contains("{name:'AES-GCM',length:256}", unseal);
        Assert.Contains("{name:'AES-GCM',iv:bytes(sealed.iv),tagLength:128},key,bytes(sealed.ciphertext)", unseal);
        Assert.Contains("new TextEncoder().encode(password)", unseal);
        // Those parameters open the envelope the view model wrote.
        byte[] Bytes(string name) => Convert.FromBase64String(sealedJson.GetProperty(name).GetString()!);
        var ciphertext = Bytes("ciphertext");
        // The 16-byte tag sits after the ciphertext, so the plain text is 16 bytes shorter: a
        // 100-byte value would hold 84 bytes of data.
        var plain = new byte[ciphertext.Length - 16];
        // The 32 derived bytes form the 256-bit key, and the second argument fixes the 16-byte
        // tag. Decrypt throws if the tag does not verify, so a different passphrase, salt,
        // iteration count or layout fails the test.
        using var aes = new AesGcm(Rfc2898DeriveBytes.Pbkdf2("correct horse", Bytes("salt"), 600000, HashAlgorithmName.SHA256, 32), 16);
        aes.Decrypt(Bytes("iv"), ciphertext.AsSpan(0, plain.Length), ciphertext.AsSpan(plain.Length), plain);
        Assert.Contains("a@acme.test", Encoding.UTF8.GetString(plain));

        // Expiry: refused after the end of the day the view model writes, checked before decrypting.
        Assert.Contains("new Date()>new Date(expiry+'T23:59:59.999Z')", html);
        // The regex requires the expiry check to return before the try block that awaits unseal,
        // so the page never attempts decryption once it has expired.
        Assert.Matches(@"if\(expired\(sealed\.expiry\)\)\{[^}]*return;\}\s*try\{show\(await unseal", html);
    }
}
