/*
 * Round-trips protected packages through ProtectedPackageService. Protect turns a payload and
 * passphrase into an envelope, the tests save and load it as JSON with web defaults, and Unprotect
 * turns it back. The tests check that content and permissions are not readable in the file, and
 * that a wrong passphrase, a changed ciphertext byte or a bad header field is refused. They also
 * check that salt and nonce differ on every call and that each permission flag survives the trip.
 * Payload builds the same payload each time, varying only its permissions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Tests.Export;

public sealed class ProtectedPackageServiceTests
{
    // The view model writes and reads the envelope with web defaults.
    private static readonly JsonSerializerOptions FileJsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own service.
    /// </summary>
    private readonly ProtectedPackageService _service = new();

    [Fact]
    public void Package_OpensWithTheRightPassphraseAndHidesItsContent()
    {
        // Only two of the flags are true and the rest keep their default false; the final Equal
        // compares the whole record by value.
        var restricted = new ProtectedPackagePermissions { AllowCsvExports = true, AllowInvoicePdfExport = true };
        var envelope = _service.Protect(Payload(restricted), "correct horse");
        var file = Save(envelope);

        // Neither the file nor the decoded ciphertext shows the data or the permissions.
        foreach (var text in new[] { file, Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Ciphertext)) })
        {
            // The decoded ciphertext is also read as UTF-8, which shows the payload is not merely
            // base64-encoded JSON.
            Assert.DoesNotContain("Ann Lee", text, StringComparison.Ordinal);
            // Web defaults write camel-case names, so this is how the flag would appear in clear.
            // Ignoring case covers the Pascal form as well.
            Assert.DoesNotContain("allowCsvExports", text, StringComparison.OrdinalIgnoreCase);
        }

        // Unprotect runs on the envelope after a save and load, so every envelope field must
        // survive the JSON round trip.
        var opened = _service.Unprotect(Load(file), "correct horse");

        Assert.Equal("Acme Ltd", opened.WorkspaceName);
        Assert.Equal("Protected", opened.WorkspaceState);
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 9, 30, 0, TimeSpan.Zero), opened.ExportedAt);
        // Every part of the payload is compared, including the optional timeline, observations and
        // help articles; the null-forgiving operators expect them to be present after opening.
        var contacts = Assert.Single(opened.ReportData.Tables).Value;
        Assert.Equal(["Name", "Email"], contacts.Headers);
        Assert.Equal(["Email"], contacts.PiiColumns);
        Assert.Equal("ann@example.com", contacts.Rows[0]["Email"]);
        Assert.Equal(1, opened.ReportData.TotalRows);
        var version = Assert.Single(opened.Timeline!["Contacts"]["C1"]);
        Assert.Equal(("2026-02", "UPDATED", "Ann Lee", "Email"), (version.Snapshot, version.ChangeType, version.Data["Name"], Assert.Single(version.ChangedFields)));
        Assert.Equal(new SnapshotObservation("s1", "February", "2026-02-28", 0), Assert.Single(opened.Observations!));
        Assert.Equal("True", opened.Settings["pii.visible"]);
        Assert.Equal("Reading the ledger", Assert.Single(opened.HelpArticles!).Title);
        Assert.Equal(restricted, opened.Permissions);
    }

    [Fact]
    public void Package_RefusesAWrongPassphrase()
    {
        // The envelope goes through save and load first, so the refusal is tested on what a file
        // would hold.
        var envelope = Load(Save(_service.Protect(Payload(ProtectedPackagePermissions.FullAccess), "correct horse")));

        // ThrowsAny accepts CryptographicException or any subclass of it. The message must mention
        // the passphrase.
        var error = Assert.ThrowsAny<CryptographicException>(() => _service.Unprotect(envelope, "correct h0rse"));
        Assert.Contains("passphrase", error.Message, StringComparison.Ordinal);
    }

    [Fact]
    public void Package_RefusesAChangedFileAndNeverReusesSaltOrNonce()
    {
        var payload = Payload(new ProtectedPackagePermissions());
        var first = _service.Protect(payload, "correct horse");
        var second = _service.Protect(payload, "correct horse");
        // Two calls with the same payload and passphrase must produce a fresh salt and nonce, so
        // the ciphertexts differ as well.
        Assert.NotEqual(first.Salt, second.Salt);
        Assert.NotEqual(first.Nonce, second.Nonce);
        Assert.NotEqual(first.Ciphertext, second.Ciphertext);

        // Flipping one ciphertext bit, e.g. to grant a permission, fails authentication.
        var bytes = Convert.FromBase64String(first.Ciphertext);
        // bytes[^1] is the last byte; XOR with 1 flips its lowest bit.
        bytes[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => _service.Unprotect(first with { Ciphertext = Convert.ToBase64String(bytes) }, "correct horse"));
        // Iterations, Version and Salt are read from the file and checked before use. An oversized
        // iteration count or an unknown version throws InvalidOperationException, and a salt that
        // is not base64 throws FormatException while decoding.
        Assert.Throws<InvalidOperationException>(() => _service.Unprotect(first with { Iterations = int.MaxValue }, "correct horse"));
        Assert.Throws<InvalidOperationException>(() => _service.Unprotect(first with { Version = 2 }, "correct horse"));
        Assert.Throws<FormatException>(() => _service.Unprotect(first with { Salt = "not base64!" }, "correct horse"));
        // An envelope holding only a version and salt already fails in Load, before Unprotect is
        // reached.
        Assert.ThrowsAny<JsonException>(() => Load("{\"version\":1,\"salt\":\"AA==\"}"));
    }

    [Fact]
    public void Permissions_GrantOnlyWhatThePackageSays()
    {
        // Reflection picks up every bool property, so a new flag is covered automatically but
        // changes the expected count of 10.
        var flags = typeof(ProtectedPackagePermissions).GetProperties().Where(property => property.PropertyType == typeof(bool)).ToList();
        Assert.Equal(10, flags.Count);
        // FullAccess must set every flag true; the flag's name is the failure message.
        Assert.All(flags, flag => Assert.True((bool)flag.GetValue(ProtectedPackagePermissions.FullAccess)!, flag.Name));

        // A flag the package does not mention is denied.
        var partial = JsonSerializer.Deserialize<ProtectedPackagePermissions>("{\"allowCsvExports\":true}", FileJsonOptions)!;
        // Only the flag named in the JSON comes back true; every other flag defaults to false.
        Assert.Equal(["AllowCsvExports"], flags.Where(flag => (bool)flag.GetValue(partial)!).Select(flag => flag.Name));

        // Each single denial survives the round trip through a package.
        foreach (var flag in flags)
        {
            // with { } makes a copy, so clearing a flag does not change the shared FullAccess.
            var permissions = ProtectedPackagePermissions.FullAccess with { };
            flag.SetValue(permissions, false);
            // Protect and Unprotect run back to back without the file round trip, since only
            // permissions are checked here.
            var opened = _service.Unprotect(_service.Protect(Payload(permissions), "pw"), "pw").Permissions;
            // Each flag should be true except the one cleared, compared in the same property
            // order.
            Assert.Equal(flags.Select(other => other != flag), flags.Select(other => (bool)other.GetValue(opened)!));
        }
    }

    private static string Save(ProtectedPackageEnvelope envelope) => JsonSerializer.Serialize(envelope, FileJsonOptions);

    private static ProtectedPackageEnvelope Load(string json) =>
        JsonSerializer.Deserialize<ProtectedPackageEnvelope>(new MemoryStream(Encoding.UTF8.GetBytes(json)), FileJsonOptions)!;

    /// <summary>
    /// Fills in every optional part of the payload, including one contact whose Email column is
    /// marked PII, so the round trip covers all of them.
    /// </summary>
    private static ProtectedPackagePayload Payload(ProtectedPackagePermissions permissions) => new()
    {
        WorkspaceName = "Acme Ltd",
        WorkspaceState = "Protected",
        ExportedAt = new DateTimeOffset(2026, 3, 1, 9, 30, 0, TimeSpan.Zero),
        Permissions = permissions,
        ReportData = new ReportData
        {
            Tables = new Dictionary<string, TableData>
            {
                ["Contacts"] = new()
                {
                    Headers = ["Name", "Email"],
                    Rows = [new Dictionary<string, string> { ["Name"] = "Ann Lee", ["Email"] = "ann@example.com" }],
                    PiiColumns = ["Email"]
                }
            }
        },
        Timeline = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>>
        {
            ["Contacts"] = new Dictionary<string, IReadOnlyList<RecordVersion>>
            {
                ["C1"] = [new RecordVersion { Snapshot = "2026-02", ChangeType = "UPDATED", Data = new Dictionary<string, string> { ["Name"] = "Ann Lee" }, ChangedFields = ["Email"] }]
            }
        },
        Observations = [new SnapshotObservation("s1", "February", "2026-02-28", 0)],
        Settings = new Dictionary<string, string> { ["pii.visible"] = "True" },
        HelpArticles = [new global::GardeVo.QuareVik.App.ViewModels.HelpArticle("a1", "Reading the ledger", "", "Open General Ledger.", "2026-02-28")]
    };
}
