/*
 * Drives GardeVoPartnerImportService end to end against the app built by GardeVoPartnerApiStub,
 * which serves backups from a temporary source folder with one subfolder per organisation. Each
 * test gets a fresh temporary folder, a unique organisation name and a PATH with the recording
 * opener in front. Dispose restores PATH and deletes the folder and any evidence packs left for
 * this organisation. SignInThroughBrowserAsync finishes the sign-in by requesting the recorded
 * URL. The token store tests use only the store, without the server.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Stubs.PartnerApi;
using Microsoft.AspNetCore.Builder;

namespace GardeVo.QuareVik.Tests.GardeVo;

/// <summary>
/// Runs GardeVoPartnerImportService against the partner API stand-in. The service always signs in
/// through LoopbackSystemBrowser, which hands the authorize URL to the system's opener
/// (xdg-open) and cannot be given another browser; these tests put an xdg-open first on PATH that
/// passes the URL back, and follow it with an HttpClient as a browser would. That needs Linux.
/// </summary>
public sealed class GardeVoPartnerImportServiceTests : IDisposable
{
    /// <summary>
    /// Packs go under the user's real application-data folder, not the temporary one, so cleanup
    /// and assertions find them by the organisation's slug prefix.
    /// </summary>
    private static readonly string EvidencePacks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GardeVo", "QuareVik", "EvidencePacks");
    private readonly string _folder = Directory.CreateTempSubdirectory("quarevik-gardevo-").FullName;
    /// <summary>
    /// The GUID keeps each test's packs apart in the shared EvidencePacks folder.
    /// </summary>
    private readonly string _organisation = $"Harbour Lights {Guid.NewGuid():N}";
    private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    /// <summary>
    /// The store keeps its files inside the temporary folder, so they are deleted with it.
    /// </summary>
    private readonly SecureGardeVoTokenStore _tokenStore;

    public GardeVoPartnerImportServiceTests()
    {
        _tokenStore = new SecureGardeVoTokenStore(Path.Combine(_folder, "tokens"));
        var organisation = Directory.CreateDirectory(Path.Combine(_folder, "source", _organisation)).FullName;
        // Two backups whose last-write times are set one month apart; after resolving, the later
        // one (INV-0002) is expected second.
        WriteBackup(organisation, "backup-2024-01.xml", "INV-0001", new DateTime(2024, 1, 31, 0, 0, 0, DateTimeKind.Utc));
        WriteBackup(organisation, "backup-2024-02.xml", "INV-0002", new DateTime(2024, 2, 29, 0, 0, 0, DateTimeKind.Utc));
        // An organisation folder with no backups. The tests expect exactly one connected
        // organisation in the list, so this one must not be counted as connected.
        Directory.CreateDirectory(Path.Combine(_folder, "source", "Not Yet Connected"));

        var browser = Directory.CreateDirectory(Path.Combine(_folder, "browser")).FullName;
        // The script writes its first argument to url.tmp next to itself and then renames it to
        // url, so the poller never reads a half-written file.
        File.WriteAllText(Path.Combine(browser, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > \"$(dirname \"$0\")/url.tmp\" && mv \"$(dirname \"$0\")/url.tmp\" \"$(dirname \"$0\")/url\"\n");
        // The file must be executable for the shell to run it from PATH.
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // PATH is shared by the whole process, so prepending puts this script ahead of any system
        // opener until Dispose puts the old value back.
        Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + _oldPath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        Directory.Delete(_folder, recursive: true);
        // The Exists check covers runs where no download ever created the folder.
        foreach (var pack in Directory.Exists(EvidencePacks) ? Directory.EnumerateFiles(EvidencePacks, $"{Slug(_organisation)}-*") : [])
        {
            File.Delete(pack);
        }
    }

    [Fact]
    public async Task SignInListAndDownload_GiveAVerifiedPackThatResolvesForBatchImport()
    {
        await using var stub = await StartStubAsync();
        // The second argument is a message handler; null here, while the hash test passes
        // TamperingHandler in its place.
        var service = new GardeVoPartnerImportService(new Uri(stub.Urls.First()), null, _tokenStore);

        var tokens = await SignInThroughBrowserAsync(service);
        var organisations = await service.ListOrganisationsAsync(tokens, CancellationToken.None);
        var organisation = Assert.Single(organisations, item => item.IsXeroConnected);
        var download = await service.DownloadLatestAsync(tokens, organisation, Guid.NewGuid(), "workspace", null, CancellationToken.None);
        try
        {
            Assert.Equal(Environment.UserName, tokens.DisplayName);
            Assert.Equal(_organisation, organisation.DisplayName);
            Assert.Equal("NZD", organisation.BaseCurrency);
            // The reported hash must equal the lowercase hex SHA-256 of the zip on disk.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(download.ZipPath))), download.ArtifactHash);
            // The extracted folder must be usable as a batch-import source holding both backups,
            // with INV-0002 second.
            var files = new BatchImportSourceResolver().ResolveFolder(download.ExtractedDirectory);
            Assert.Equal(2, files.Count);
            Assert.Contains("INV-0002", File.ReadAllText(files[1].Path));
        }
        finally
        {
            Directory.Delete(download.ExtractedDirectory, recursive: true);
        }
    }

    [Fact]
    public async Task DownloadedPackWhoseHashDoesNotMatch_IsRefusedAndDeleted()
    {
        await using var stub = await StartStubAsync();
        // TamperingHandler changes the download body, so the bytes received no longer match the
        // hash the server reports.
        var service = new GardeVoPartnerImportService(new Uri(stub.Urls.First()), new TamperingHandler(), _tokenStore);
        var tokens = await SignInThroughBrowserAsync(service);
        var organisation = (await service.ListOrganisationsAsync(tokens, CancellationToken.None)).Single(item => item.IsXeroConnected);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadLatestAsync(tokens, organisation, Guid.NewGuid(), "workspace", null, CancellationToken.None));

        Assert.Contains("artifact hash", error.Message);
        // The refused pack must also be deleted, leaving no file with this organisation's prefix.
        Assert.Empty(Directory.EnumerateFiles(EvidencePacks, $"{Slug(_organisation)}-*"));
    }

    [Fact]
    public async Task ExpiredStoredTokens_AreRefreshedWithoutTheBrowser_AndDisconnectRevokesThem()
    {
        await using var stub = await StartStubAsync();
        var service = new GardeVoPartnerImportService(new Uri(stub.Urls.First()), null, _tokenStore);
        var first = await SignInThroughBrowserAsync(service);
        // Saving the same tokens with an expiry five minutes in the past makes the next
        // SignInAsync see them as expired.
        await _tokenStore.SaveAsync(first with { AccessTokenExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-5) }, CancellationToken.None);
        // Removing the recorded URL lets the later File.Exists check show whether the opener was
        // called again.
        File.Delete(Path.Combine(_folder, "browser", "url"));

        var refreshed = await service.SignInAsync(CancellationToken.None);
        // A new access token with the same display name shows the expired token was replaced
        // rather than reused.
        Assert.NotEqual(first.AccessToken, refreshed.AccessToken);
        Assert.Equal(first.DisplayName, refreshed.DisplayName);
        Assert.False(File.Exists(Path.Combine(_folder, "browser", "url")));
        Assert.NotEmpty(await service.ListOrganisationsAsync(refreshed, CancellationToken.None));

        // Disconnect clears the local store and revokes on the server, so the refreshed access
        // token is then refused with 401.
        await service.DisconnectAsync(CancellationToken.None);
        Assert.Null(await _tokenStore.LoadAsync(CancellationToken.None));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => service.ListOrganisationsAsync(refreshed, CancellationToken.None));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task DisconnectCompany_RevokesTheAttachment()
    {
        await using var stub = await StartStubAsync();
        var service = new GardeVoPartnerImportService(new Uri(stub.Urls.First()), null, _tokenStore);
        var tokens = await SignInThroughBrowserAsync(service);
        var organisation = (await service.ListOrganisationsAsync(tokens, CancellationToken.None)).Single(item => item.IsXeroConnected);
        var download = await service.DownloadLatestAsync(tokens, organisation, Guid.NewGuid(), "workspace", null, CancellationToken.None);
        Directory.Delete(download.ExtractedDirectory, recursive: true);

        // The attachment id comes from the download result, and the same attachment must come back
        // marked Revoked.
        var attachment = await service.DisconnectCompanyAsync(download.Attachment.AttachmentId, CancellationToken.None);

        Assert.Equal(GardeVoAttachmentStatus.Revoked, attachment.Status);
        Assert.Equal(download.Attachment.AttachmentId, attachment.AttachmentId);
    }

    [Fact]
    public async Task TokenStore_KeepsTokensEncryptedAtRest_AndClearForgetsThem()
    {
        // The secrets are recognisable strings, so the raw bytes on disk can be searched for them.
        var tokens = new GardeVoPartnerTokenSet("access-secret", "refresh-secret", null, DateTimeOffset.UtcNow.AddHours(1), "local-user", "Local User", null);

        await _tokenStore.SaveAsync(tokens, CancellationToken.None);

        Assert.Equal(tokens, await _tokenStore.LoadAsync(CancellationToken.None));
        foreach (var file in Directory.EnumerateFiles(Path.Combine(_folder, "tokens")))
        {
            // Every file in the token folder is read as UTF-8 and must not hold the refresh token
            // in clear text.
            Assert.DoesNotContain("refresh-secret", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        }
        await _tokenStore.ClearAsync(CancellationToken.None);
        Assert.Null(await _tokenStore.LoadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task TokenStore_ChangedFile_ReadsAsSignedOut()
    {
        await _tokenStore.SaveAsync(new GardeVoPartnerTokenSet("a", "r", null, DateTimeOffset.UtcNow.AddHours(1), null, null, null), CancellationToken.None);
        var path = Path.Combine(_folder, "tokens", "gardevo-partner-tokens.bin");
        var bytes = File.ReadAllBytes(path);
        // Flipping the last bit of the saved file must make LoadAsync return null, read as signed
        // out, rather than throw.
        bytes[^1] ^= 0x01;
        File.WriteAllBytes(path, bytes);

        Assert.Null(await _tokenStore.LoadAsync(CancellationToken.None));
    }

    private async Task<WebApplication> StartStubAsync()
    {
        // Port 0 lets the system pick a free port, and stub.Urls then gives the real address. The
        // source folder holds the organisation subfolders written in the constructor.
        var app = GardeVoPartnerApiStub.Build(["--port", "0", "--source", Path.Combine(_folder, "source")]);
        await app.StartAsync();
        return app;
    }

    /// <summary>Plays the system browser: waits for the authorize URL and follows it to the loopback callback.</summary>
    private async Task<GardeVoPartnerTokenSet> SignInThroughBrowserAsync(GardeVoPartnerImportService service)
    {
        // SignInAsync is not awaited yet, because it waits for the browser callback that this
        // method supplies.
        var signIn = service.SignInAsync(CancellationToken.None);
        var urlFile = Path.Combine(_folder, "browser", "url");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls every 50 ms for up to 30 seconds, and stops early if sign-in finishes on its own.
        while (!File.Exists(urlFile) && !signIn.IsCompleted && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }
        // If no URL was written, the sign-in task's own result or exception is returned.
        if (File.Exists(urlFile))
        {
            using var browser = new HttpClient();
            // HttpClient follows redirects, so requesting the authorize URL ends at the loopback
            // callback, which completes the pending sign-in.
            using var callback = await browser.GetAsync(File.ReadAllText(urlFile));
            callback.EnsureSuccessStatusCode();
        }
        return await signIn;
    }

    private static void WriteBackup(string folder, string name, string invoice, DateTime completedUtc)
    {
        var path = Path.Combine(folder, name);
        // The organisation name inside the backup comes from the folder name, so it matches
        // _organisation.
        File.WriteAllText(path, $"<Backup><OrganisationDetails><XeroOrganisationName>{Path.GetFileName(folder)}</XeroOrganisationName>" +
                                $"<BaseCurrency>NZD</BaseCurrency><CountryCode>NZ</CountryCode></OrganisationDetails>" +
                                $"<Invoices><Invoice><InvoiceNumber>{invoice}</InvoiceNumber></Invoice></Invoices></Backup>");
        // The write time is set after writing, because writing the file would reset it.
        File.SetLastWriteTimeUtc(path, completedUtc);
    }

    /// <summary>
    /// Replaces every character that is not an ASCII letter, digit, hyphen or underscore with a
    /// hyphen, so the space in the organisation name becomes "-".
    /// </summary>
    private static string Slug(string value) => string.Concat(value.Select(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' ? character : '-'));

    /// <summary>Changes one byte of every downloaded pack, as a damaged or swapped download would.</summary>
    private sealed class TamperingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Only responses whose path ends in /download are changed. XOR with 0xFF on the middle
            // byte alters the body while keeping its length.
            if (request.RequestUri!.AbsolutePath.EndsWith("/download", StringComparison.Ordinal))
            {
                var pack = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                pack[pack.Length / 2] ^= 0xFF;
                response.Content = new ByteArrayContent(pack);
            }
            return response;
        }
    }
}
