/*
 * Tests storage startup against a temporary root made per instance and deleted on disposal. The
 * startup check runs on a missing root and on a root that is a plain file. The schema migration
 * runs over hand-built workspace folders, each a key file beside a database path, and the stores
 * are reopened to see which ones changed.
 */
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Configuration;
using GardeVo.QuareVik.Core.Services;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.Storage.Persistence;
using GardeVo.QuareVik.Storage.Services;
using Microsoft.Data.Sqlite;

namespace GardeVo.QuareVik.Tests.Storage;

public sealed class StartupStorageTests : IDisposable
{
    /// <summary>
    /// Unique per instance, so the tests share no files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("quarevik-appdata-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task StartupCheck_CreatesTheDataFolders_AndFailsWhenTheRootIsNotAFolder()
    {
        // The root does not exist yet, so the check must create it.
        var paths = new AppDataPaths(Path.Combine(_root, "data"));
        await new ApplicationDataStartupCheck(paths).RunAsync();
        Assert.True(Directory.Exists(paths.WorkspacesFolder));
        Assert.Empty(Directory.GetFiles(paths.Root));

        var blocked = Path.Combine(_root, "blocked");
        await File.WriteAllTextAsync(blocked, "not a folder");
        // A file at the root path must fail the check with an IOException or a subtype.
        await Assert.ThrowsAnyAsync<IOException>(() => new ApplicationDataStartupCheck(new AppDataPaths(blocked)).RunAsync());
    }

    [Fact]
    public async Task Migration_GivesASchemaToAWorkspaceWithout_AndLeavesOneWithAWrongKeyAlone()
    {
        var paths = new AppDataPaths(_root);
        var logger = new FileLoggerService(paths);
        var bare = await CreateWorkspaceFolderAsync(paths, "20240101000000-Bare", "bare-key");
        SQLitePCL.Batteries_V2.Init();
        // With pooling off, disposing closes the file before the store opens it.
        await using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = bare, Password = "bare-key", Pooling = false }.ToString()))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // A table but no workspace schema, so opening fails until the migration runs.
            command.CommandText = "CREATE TABLE legacy (id INTEGER);";
            await command.ExecuteNonQueryAsync();
        }

        var wrongKey = await CreateWorkspaceFolderAsync(paths, "20240101000000-Other", "other-key");
        // Encrypted with a key other than the one in its key file.
        await (await EncryptedWorkspaceStore.CreateAsync(wrongKey, "the-real-key", WorkspaceMetadata.Create("Other"))).DisposeAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => EncryptedWorkspaceStore.OpenAsync(bare, "bare-key"));
        await new WorkspaceSchemaMigration(paths, logger).RunAsync();

        await using (var migrated = await EncryptedWorkspaceStore.OpenAsync(bare, "bare-key"))
        {
            // The migration takes the folder name as the display name.
            Assert.Equal("20240101000000-Bare", (await migrated.LoadMetadataAsync())!.DisplayName);
        }

        await using (var untouched = await EncryptedWorkspaceStore.OpenAsync(wrongKey, "the-real-key"))
        {
            Assert.Equal("Other", (await untouched.LoadMetadataAsync())!.DisplayName);
        }

        // The mismatched workspace is logged by folder name.
        Assert.Contains("20240101000000-Other", await File.ReadAllTextAsync(paths.LogFile));
    }

    private static async Task<string> CreateWorkspaceFolderAsync(AppDataPaths paths, string name, string key)
    {
        var folder = Directory.CreateDirectory(Path.Combine(paths.WorkspacesFolder, name)).FullName;
        // Key plus newline; the database file itself is not created here.
        await File.WriteAllTextAsync(Path.Combine(folder, WorkspaceSchemaMigration.KeyFileName), key + "\n");
        return Path.Combine(folder, WorkspaceSchemaMigration.DatabaseFileName);
    }
}
