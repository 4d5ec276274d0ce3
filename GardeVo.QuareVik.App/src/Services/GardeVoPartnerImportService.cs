/*
 * Signs a desktop user in to GardeVo over OIDC and uses the resulting bearer token to list
 * organisations, attach one, and request, poll and download a full-latest evidence pack. Tokens
 * are reused from the token store while fresh, refreshed when possible, and otherwise obtained by
 * an interactive login, with each new set saved back. A downloaded zip is checked against the
 * export's artifact hash, extracted into a staging folder, and moved into a hash-named cache
 * folder only after the manifest and every declared file verify. One HttpClient and one OidcClient
 * share the authority and optional handler, so API calls and token traffic go through the same
 * handler.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;

namespace GardeVo.QuareVik.App.Services;

/// <summary>GardeVo partner login, organisation selection, audited download and artifact verification.</summary>
public sealed class GardeVoPartnerImportService
{
    /// <summary>
    /// Also the HttpClient base address; its trailing slash matters, because relative paths such as
    /// "api/v1/..." are appended to a base ending in '/' but replace its last segment otherwise.
    /// </summary>
    public static readonly Uri DefaultAuthority = new("https://api.gardevo.example/");
    /// <summary>
    /// Handed to the OIDC client as the redirect URI for every login.
    /// </summary>
    public static readonly Uri DefaultRedirectUri = new("http://127.0.0.1:38102/callback/");
    private const string ClientId = "quarevik-desktop";
    private const string Scope = "openid profile offline_access accounts101.organisations.read accounts101.evidence.read accounts101.evidence.export";
    /// <summary>
    /// A stored token is reused only if it expires more than this long from now: expiry 10:00:30
    /// checked at 09:59:45 leaves 45 seconds, so the token is refreshed instead.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromMinutes(1);
    private readonly Uri _authority;
    private readonly HttpClient _httpClient;
    private readonly OidcClient _oidcClient;
    private readonly SecureGardeVoTokenStore _tokenStore;

    /// <summary>
    /// A null handler gives a default HttpClient and a null backchannel handler, so both clients
    /// use their own defaults.
    /// </summary>
    public GardeVoPartnerImportService(Uri? authority = null, HttpMessageHandler? handler = null, SecureGardeVoTokenStore? tokenStore = null)
    {
        _authority = authority ?? DefaultAuthority;
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        _httpClient.BaseAddress = _authority;
        _oidcClient = new OidcClient(new OidcClientOptions
        {
            Authority = _authority.AbsoluteUri.TrimEnd('/'),
            ClientId = ClientId,
            RedirectUri = DefaultRedirectUri.AbsoluteUri,
            Scope = Scope,
            Browser = new LoopbackSystemBrowser(),
            BackchannelHandler = handler
        });
        _tokenStore = tokenStore ?? new SecureGardeVoTokenStore(null);
    }

    /// <summary>
    /// Tries three sources in order: an unexpired stored set, a refresh-token exchange, then an
    /// interactive login. Only the login path can throw for an auth failure; a failed refresh falls
    /// through to it.
    /// </summary>
    public async Task<GardeVoPartnerTokenSet> SignInAsync(CancellationToken cancellationToken)
    {
        var stored = await _tokenStore.LoadAsync(cancellationToken);
        if (stored is not null && stored.AccessTokenExpiresUtc > DateTimeOffset.UtcNow.Add(RefreshSkew)) return stored;
        if (stored is not null)
        {
            var refresh = await _oidcClient.RefreshTokenAsync(stored.RefreshToken, cancellationToken: cancellationToken);
            if (!refresh.IsError && !string.IsNullOrWhiteSpace(refresh.AccessToken))
            {
                // When the refresh response carries no new refresh token, the stored one is kept.
                // Subject, name and email are copied from the stored set, because only the login
                // result's user claims supply them.
                var refreshed = new GardeVoPartnerTokenSet(refresh.AccessToken, string.IsNullOrWhiteSpace(refresh.RefreshToken) ? stored.RefreshToken : refresh.RefreshToken,
                    refresh.IdentityToken, refresh.AccessTokenExpiration, stored.Subject, stored.DisplayName, stored.EmailAddress);
                await _tokenStore.SaveAsync(refreshed, cancellationToken);
                return refreshed;
            }
            // A revoked or expired session should not strand the connector. Clear the stale
            // protected tokens and continue with one explicit partner login/consent attempt.
            await _tokenStore.ClearAsync(cancellationToken);
        }
        var login = await _oidcClient.LoginAsync(new LoginRequest(), cancellationToken);
        // A login without a refresh token counts as a failure, because the refresh path depends on
        // it. The message falls back to "protocol_error" when no error text is given.
        if (login.IsError || string.IsNullOrWhiteSpace(login.AccessToken) || string.IsNullOrWhiteSpace(login.RefreshToken))
            throw new InvalidOperationException($"GardeVo sign-in failed: {login.Error ?? "protocol_error"}.");
        var tokens = new GardeVoPartnerTokenSet(login.AccessToken, login.RefreshToken, login.IdentityToken, login.AccessTokenExpiration,
            Claim(login.User, "sub"), Claim(login.User, "name"), Claim(login.User, "email"));
        await _tokenStore.SaveAsync(tokens, cancellationToken);
        return tokens;
    }

    /// <summary>
    /// Uses the caller's tokens as given, without refreshing. A non-success status throws through
    /// EnsureSuccessStatusCode, and a JSON null body yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<GardeVoOrganisation>> ListOrganisationsAsync(GardeVoPartnerTokenSet tokens, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/v1/accounts101/organisations", tokens.AccessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<GardeVoOrganisation>>(cancellationToken) ?? [];
    }

    /// <summary>
    /// The order is fixed: attach, create the export, poll until it leaves a pending state,
    /// download, check the zip hash, then extract and verify or reuse the cached folder. Each stage
    /// reports progress first when a reporter is given.
    /// </summary>
    public async Task<GardeVoImportDownload> DownloadLatestAsync(GardeVoPartnerTokenSet tokens, GardeVoOrganisation organisation,
        Guid clientInstanceId, string workspaceFingerprint, IProgress<GardeVoConnectionProgress>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(new GardeVoConnectionProgress("Connecting", $"Attaching to {organisation.DisplayName}..."));
        // The attachment is posted without an idempotency key; only the export request gets one.
        var attachment = await SendJsonAsync<GardeVoAttachmentRequest, GardeVoAttachment>("api/v1/accounts101/attachments",
            new GardeVoAttachmentRequest(organisation.GardeVoOrganisationId, clientInstanceId, workspaceFingerprint), tokens.AccessToken, null, cancellationToken);

        var requestId = Guid.NewGuid();
        // With "N" formatting, both GUIDs become 32 hex digits without hyphens, and requestId is
        // new on every call, so each call sends a distinct key. The export's own reference below
        // reuses the same requestId.
        var idempotencyKey = $"quarevik-full-latest-{attachment.AttachmentId:N}-{requestId:N}";
        progress?.Report(new GardeVoConnectionProgress("Preparing", "GardeVo is assembling the audited data pack..."));
        var export = await SendJsonAsync<GardeVoEvidenceExportRequest, GardeVoEvidenceExportJob>("api/v1/accounts101/evidence-exports",
            new GardeVoEvidenceExportRequest(attachment.AttachmentId, GardeVoEvidenceExportMode.FullLatest, null, null, true, true,
                $"quarevik-{clientInstanceId:N}-{requestId:N}"), tokens.AccessToken, idempotencyKey, cancellationToken);
        // The deadline is checked before each two-second wait, so polling can run slightly past
        // ten minutes. At most about 300 status requests are made.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(10);
        // Only Queued, Running and Packaging keep the loop going. If the creation response is
        // already in another state, no status request is made.
        while (IsPending(export.Status))
        {
            if (DateTimeOffset.UtcNow >= deadline) throw new TimeoutException("GardeVo did not finish preparing the data pack within ten minutes.");
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            using var statusRequest = CreateRequest(HttpMethod.Get, $"api/v1/accounts101/evidence-exports/{export.JobId:D}", tokens.AccessToken);
            using var statusResponse = await _httpClient.SendAsync(statusRequest, cancellationToken);
            statusResponse.EnsureSuccessStatusCode();
            export = await statusResponse.Content.ReadFromJsonAsync<GardeVoEvidenceExportJob>(cancellationToken)
                ?? throw new InvalidDataException("GardeVo returned an empty export status.");
            progress?.Report(new GardeVoConnectionProgress("Preparing", $"Export status: {export.Status}"));
        }
        // Every state other than Completed throws, with the first non-blank warning appended after
        // the status when one exists.
        if (export.Status != GardeVoExportJobStatus.Completed)
        {
            var warning = export.Warnings?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            var suffix = string.IsNullOrWhiteSpace(warning) ? string.Empty : $" {warning}";
            throw new InvalidOperationException($"GardeVo export ended with status {export.Status}.{suffix}");
        }

        // The cache root is shared by all calls and created if absent.
        var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GardeVo", "QuareVik", "EvidencePacks");
        Directory.CreateDirectory(cacheRoot);
        // Characters invalid in file names become '-', so "a/b.zip" is saved as "a-b.zip". A pack
        // with the same name overwrites the earlier zip.
        var fileName = SafeFileName(export.FileName ?? $"gardevo-{export.JobId:N}.accounts101datapack.zip");
        var zipPath = Path.Combine(cacheRoot, fileName);
        progress?.Report(new GardeVoConnectionProgress("Downloading", fileName));
        using var downloadRequest = CreateRequest(HttpMethod.Get, $"api/v1/accounts101/evidence-exports/{export.JobId:D}/download", tokens.AccessToken);
        // ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
        // memory first.
        using var downloadResponse = await _httpClient.SendAsync(downloadRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        downloadResponse.EnsureSuccessStatusCode();
        // The block disposes the destination before hashing, so the hash covers every written
        // byte.
        await using (var source = await downloadResponse.Content.ReadAsStreamAsync(cancellationToken))
        await using (var destination = File.Create(zipPath))
        {
            await source.CopyToAsync(destination, cancellationToken);
        }

        var actualHash = await FileSha256Async(zipPath, cancellationToken);
        // A missing hash skips this check. Otherwise a "sha256:" prefix is stripped in any case
        // and whitespace is trimmed, so "SHA256:ABCD " becomes "ABCD", which is compared
        // case-insensitively with the lowercase actual hash.
        var expectedArtifactHash = NormalizeHash(export.ArtifactHash);
        if (!string.IsNullOrWhiteSpace(expectedArtifactHash) && !string.Equals(actualHash, expectedArtifactHash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(zipPath);
            throw new InvalidDataException("The downloaded GardeVo pack does not match its audited artifact hash.");
        }
        // The folder is named from the first 16 hex characters of the zip hash, so identical pack
        // content maps to the same folder.
        var extractedDirectory = Path.Combine(cacheRoot, actualHash[..16]);
        progress?.Report(new GardeVoConnectionProgress("Verifying", "Checking the manifest and every declared pack file..."));
        // A folder that already holds manifest.json is re-verified rather than extracted again.
        if (!File.Exists(Path.Combine(extractedDirectory, "manifest.json")))
        {
            // The random suffix keeps concurrent extractions apart. The final folder appears only
            // after verification succeeds, and on any failure the staging folder is deleted and
            // the exception rethrown.
            var staging = $"{extractedDirectory}.extracting-{Guid.NewGuid():N}";
            Directory.CreateDirectory(staging);
            try
            {
                await ExtractSafelyAsync(zipPath, staging, cancellationToken);
                await VerifyManifestAsync(staging, cancellationToken);
                Directory.Move(staging, extractedDirectory);
            }
            catch
            {
                Directory.Delete(staging, recursive: true);
                throw;
            }
        }
        else
        {
            await VerifyManifestAsync(extractedDirectory, cancellationToken);
        }
        // The manifest text is read only after verification and is returned to the caller as-is.
        var manifestJson = await File.ReadAllTextAsync(Path.Combine(extractedDirectory, "manifest.json"), cancellationToken);
        return new GardeVoImportDownload(organisation, attachment, export, zipPath, extractedDirectory, actualHash, manifestJson, export.Warnings ?? []);
    }

    /// <summary>
    /// Does nothing when no tokens are stored. Otherwise it posts the refresh token for revocation
    /// without checking the response status, and the finally block clears the store even if the
    /// post throws.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        var stored = await _tokenStore.LoadAsync(cancellationToken);
        if (stored is not null)
        {
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["token"] = stored.RefreshToken,
                ["token_type_hint"] = "refresh_token"
            });
            try { await _httpClient.PostAsync(new Uri(_authority, "connect/revoke"), content, cancellationToken); }
            finally { await _tokenStore.ClearAsync(cancellationToken); }
        }
    }

    /// <summary>
    /// Runs SignInAsync itself, so this call may refresh tokens or open an interactive login before
    /// posting.
    /// </summary>
    public async Task<GardeVoAttachment> DisconnectCompanyAsync(Guid attachmentId, CancellationToken cancellationToken)
    {
        if (attachmentId == Guid.Empty) throw new ArgumentException("A GardeVo attachment ID is required.", nameof(attachmentId));
        var tokens = await SignInAsync(cancellationToken);
        using var request = CreateRequest(HttpMethod.Post, $"api/v1/accounts101/attachments/{attachmentId:D}/disconnect", tokens.AccessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GardeVoAttachment>(cancellationToken)
            ?? throw new InvalidDataException("GardeVo returned an empty company disconnect response.");
    }

    /// <summary>
    /// Any non-success status throws, and a JSON null body becomes InvalidDataException. The
    /// idempotency header is added only for a non-blank key.
    /// </summary>
    private async Task<TResponse> SendJsonAsync<TRequest, TResponse>(string path, TRequest body, string accessToken, string? idempotencyKey, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, path, accessToken);
        request.Content = JsonContent.Create(body);
        if (!string.IsNullOrWhiteSpace(idempotencyKey)) request.Headers.Add("Idempotency-Key", idempotencyKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken) ?? throw new InvalidDataException("GardeVo returned an empty response.");
    }

    /// <summary>
    /// The relative path is resolved against the HttpClient base address. Every request carries the
    /// bearer token and asks for JSON.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string path, string accessToken)
    {
        return new HttpRequestMessage(method, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken), Accept = { new MediaTypeWithQualityHeaderValue("application/json") } } };
    }

    /// <summary>
    /// Two stages: manifest.json must match the first token of manifest.sha256, then each "files"
    /// entry must resolve inside root, exist, and match its declared size and SHA-256.
    /// </summary>
    private static async Task VerifyManifestAsync(string root, CancellationToken cancellationToken)
    {
        var manifestPath = Path.Combine(root, "manifest.json");
        var checksumPath = Path.Combine(root, "manifest.sha256");
        if (!File.Exists(manifestPath) || !File.Exists(checksumPath)) throw new InvalidDataException("The GardeVo pack is missing manifest.json or manifest.sha256.");

        var checksumText = await File.ReadAllTextAsync(checksumPath, cancellationToken);
        // Splitting on whitespace takes the leading hash from a line such as "abc123
        // manifest.json". An empty file gives null, which fails the comparison.
        var expectedManifestHash = checksumText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        var actualManifestHash = await FileSha256Async(manifestPath, cancellationToken);
        if (!string.Equals(expectedManifestHash, actualManifestHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The GardeVo pack manifest checksum is invalid.");

        await using var manifestStream = File.OpenRead(manifestPath);
        using var document = await JsonDocument.ParseAsync(manifestStream, cancellationToken: cancellationToken);
        if (!document.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The GardeVo manifest has no files list.");
        // The trailing separator stops a sibling such as "pack2" from passing a prefix check
        // against "pack".
        var rootPath = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        foreach (var file in files.EnumerateArray())
        {
            // A missing "path", "sizeBytes" or "sha256" property makes GetProperty throw.
            var relativePath = file.GetProperty("path").GetString() ?? throw new InvalidDataException("A manifest file path is empty.");
            var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            // A path that resolves outside root is reported with the same missing-file message.
            if (!fullPath.StartsWith(rootPath, StringComparison.Ordinal) || !File.Exists(fullPath))
                throw new InvalidDataException($"The GardeVo pack is missing declared file '{relativePath}'.");
            var sizeBytes = file.GetProperty("sizeBytes").GetInt64();
            // Size is compared before hashing, so a wrong-sized file fails without being read.
            if (new FileInfo(fullPath).Length != sizeBytes) throw new InvalidDataException($"The GardeVo pack file '{relativePath}' has an invalid size.");
            var expectedFileHash = file.GetProperty("sha256").GetString();
            var actualFileHash = await FileSha256Async(fullPath, cancellationToken);
            if (!string.Equals(expectedFileHash, actualFileHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The GardeVo pack file '{relativePath}' failed checksum verification.");
        }
    }

    /// <summary>
    /// Writes only inside target and throws on the first entry that would escape it. Files already
    /// written stay in target for the caller's cleanup.
    /// </summary>
    private static async Task ExtractSafelyAsync(string zipPath, string target, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        await using var stream = File.OpenRead(zipPath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries with an empty Name are directory entries. Their folders are created on
            // demand from the file paths instead.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // An entry such as "../x.json" resolves outside root and stops extraction.
            var destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
            if (!destination.StartsWith(root, StringComparison.Ordinal)) throw new InvalidDataException($"The GardeVo pack contains an unsafe path: {entry.FullName}");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var source = entry.Open();
            // File.Create overwrites, so when two entries share a path, the later one's content
            // remains.
            await using var output = File.Create(destination);
            await source.CopyToAsync(output, cancellationToken);
        }
    }

    /// <summary>
    /// Returns the 64-character lowercase hex SHA-256 of the file's contents, used for both zip and
    /// manifest comparisons.
    /// </summary>
    private static async Task<string> FileSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    private static string? NormalizeHash(string? hash) => string.IsNullOrWhiteSpace(hash) ? null : hash.Replace("sha256:", "", StringComparison.OrdinalIgnoreCase).Trim();
    /// <summary>
    /// These three states mean the export is still in progress and keep polling going.
    /// </summary>
    private static bool IsPending(GardeVoExportJobStatus status) => status is GardeVoExportJobStatus.Queued or GardeVoExportJobStatus.Running or GardeVoExportJobStatus.Packaging;
    private static string SafeFileName(string value) => string.Concat(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character));
    /// <summary>
    /// Returns null when there is no principal or no claim of that type.
    /// </summary>
    private static string? Claim(ClaimsPrincipal? principal, string type) => principal?.FindFirst(type)?.Value;
}

/// <summary>A selectable GardeVo company/organisation.</summary>
public sealed record GardeVoOrganisation(int GardeVoOrganisationId, int XeroOrganisationId, string OrganisationName,
    Guid? XeroTenantId, bool IsXeroConnected, string BaseCurrency, string CountryCode)
{
    /// <summary>
    /// A blank name falls back to the ID, so organisation 42 shows as "Organisation 42". ToString
    /// reuses it for display.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(OrganisationName) ? $"Organisation {GardeVoOrganisationId}" : OrganisationName;
    public override string ToString() => DisplayName;
}
