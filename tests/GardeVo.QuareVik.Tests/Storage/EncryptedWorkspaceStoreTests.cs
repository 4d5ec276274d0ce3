/*
 * Exercises EncryptedWorkspaceStore end to end on real files: create, save and reopen round trips,
 * the on-disk format, passphrase and schema checks, settings, and release of the file handle on
 * dispose. xUnit builds a new instance per test, so each test gets its own temporary folder, which
 * Dispose deletes with everything in it. The workspace path sits in a nested folder that does not
 * exist yet, so CreateAsync runs with a missing parent directory.
 */
using System.Text;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.Tests.Storage;

public sealed class EncryptedWorkspaceStoreTests : IDisposable
{
    private const string Passphrase = "correct horse battery staple";
    /// <summary>
    /// Unique per instance; the prefix only names the folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("quarevik-store-").FullName;
    private readonly string _path;

    public EncryptedWorkspaceStoreTests() => _path = Path.Combine(_folder, "nested", "workspace.db");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task CreateThenReopen_ReadsBackReportDataAndMetadata()
    {
        // The 2 passed here is read back below as SnapshotCount.
        var metadata = WorkspaceMetadata.Create("Demo Ltd", "backup.xml", "xml", 2);
        var data = new ReportData
        {
            Tables = new Dictionary<string, TableData>
            {
                ["Contacts"] = new() { Headers = ["Name"], Rows = [new Dictionary<string, string> { ["Name"] = "Jane" }], PiiColumns = ["Name"] },
            },
        };
        // The block disposes the store before reopening, so the second handle reads what the first
        // one wrote.
        await using (var store = await EncryptedWorkspaceStore.CreateAsync(_path, Passphrase, metadata))
        {
            await store.SaveReportDataAsync(data);
        }

        await using var reopened = await EncryptedWorkspaceStore.OpenAsync(_path, Passphrase);
        var loaded = await reopened.LoadReportDataAsync();
        var loadedMetadata = await reopened.LoadMetadataAsync();

        Assert.Equal("Jane", loaded.Tables["Contacts"].Rows.Single()["Name"]);
        // PiiColumns survive the round trip along with the rows.
        Assert.Equal(["Name"], loaded.Tables["Contacts"].PiiColumns);
        Assert.NotNull(loadedMetadata);
        Assert.Equal((metadata.WorkspaceId, "Demo Ltd", "backup.xml", 2), (loadedMetadata.WorkspaceId, loadedMetadata.DisplayName, loadedMetadata.SourceFileName, loadedMetadata.SnapshotCount));
    }

    [Fact]
    public async Task Create_WritesAnEncryptedFile_NotPlainSqlite()
    {
        await using (var store = await EncryptedWorkspaceStore.CreateAsync(_path, Passphrase, WorkspaceMetadata.Create("Demo")))
        {
            await store.SetSettingAsync("marker", "PLAINTEXT-MARKER");
        }

        var bytes = await File.ReadAllBytesAsync(_path);
        // A plain SQLite database begins with the 16-byte header "SQLite format 3\0"; the
        // encrypted file must not.
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(bytes, 0, 16));
        // Latin1 maps each byte to one character, so the marker search covers every byte of the
        // file.
        Assert.DoesNotContain("PLAINTEXT-MARKER", Encoding.Latin1.GetString(bytes), StringComparison.Ordinal);
    }

    [Fact]
    public async Task OpenAsync_RefusesWrongPassphrase()
    {
        // Creates and disposes at once, so a valid workspace exists under the right passphrase.
        await (await EncryptedWorkspaceStore.CreateAsync(_path, Passphrase, WorkspaceMetadata.Create("Demo"))).DisposeAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => EncryptedWorkspaceStore.OpenAsync(_path, "wrong passphrase"));
    }

    [Fact]
    public async Task OpenAsync_MissingFile_ThrowsWithoutCreatingIt()
    {
        // Opening must not fall back to creating a new database.
        await Assert.ThrowsAsync<FileNotFoundException>(() => EncryptedWorkspaceStore.OpenAsync(_path, Passphrase));
        Assert.False(File.Exists(_path));
    }

    [Fact]
    public async Task OpenAsync_RefusesFileWithoutSchema_AndReleasesIt()
    {
        // The empty file exists but holds no schema.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllBytesAsync(_path, []);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => EncryptedWorkspaceStore.OpenAsync(_path, Passphrase));

        Assert.Contains("no QuareVik schema", error.Message, StringComparison.Ordinal);
        // The file must be closed again after the refused open.
        Assert.False(IsHeldOpen(_path), "a refused workspace must not stay open");
    }

    [Fact]
    public async Task DisposeAsync_ReleasesTheFile_SoItCanBeDeletedAndRecreated()
    {
        await using (var store = await EncryptedWorkspaceStore.CreateAsync(_path, Passphrase, WorkspaceMetadata.Create("Old")))
        {
            await store.SetSettingAsync("theme", "dark");
        }

        Assert.False(IsHeldOpen(_path), "the file is still open after DisposeAsync");
        // Deleting succeeds here only because nothing still holds the file.
        File.Delete(_path);
        await using var recreated = await EncryptedWorkspaceStore.CreateAsync(_path, Passphrase, WorkspaceMetadata.Create("New"));

        // The recreated workspace starts without the old setting.
        Assert.Null(await recreated.GetSettingAsync("theme"));
        Assert.True(File.Exists(_path));
    }

    [Fact]
    public async Task SetSettingAsync_StoresValue_AndNullRemovesIt()
    {
        await using var store = await EncryptedWorkspaceStore.CreateAsync(_path, Passphrase, WorkspaceMetadata.Create("Demo"));

        await store.SetSettingAsync("theme", "dark");
        Assert.Equal("dark", await store.GetSettingAsync("theme"));

        // Null deletes the key, so a later read returns null.
        await store.SetSettingAsync("theme", null);
        Assert.Null(await store.GetSettingAsync("theme"));
    }

    /// <summary>
    /// On Linux lists this process's open files; elsewhere an exclusive open fails while a handle
    /// exists.
    /// </summary>
    private static bool IsHeldOpen(string path)
    {
        if (OperatingSystem.IsLinux())
        {
            // Each /proc/self/fd entry is a link to a file this process holds, compared against
            // the full path.
            return Directory.GetFiles("/proc/self/fd").Any(fd => new FileInfo(fd).LinkTarget == Path.GetFullPath(path));
        }

        try
        {
            // FileShare.None fails with IOException while another handle is open; on success the
            // using statement closes the probe at once.
            using var exclusive = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }
}
