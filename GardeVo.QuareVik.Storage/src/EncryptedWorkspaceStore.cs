using GardeVo.QuareVik.Core;

using Microsoft.Data.Sqlite;

using SQLitePCL;

using System.Text.Json;

namespace GardeVo.QuareVik.Storage;

public sealed class EncryptedWorkspaceStore :
    IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the same
    /// options are used for saving and loading so stored JSON round-trips.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// EnsureSchemaAsync writes this to user_version, while ValidateSchemaAsync accepts any value
    /// above zero.
    /// </summary>
    const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Every command runs on this one connection; the store owns it and closes it in DisposeAsync.
    /// </summary>
    readonly SqliteConnection _connection;

    /// <summary>
    /// Private, so every instance comes from OpenInternalAsync with an already opened and
    /// configured connection.
    /// </summary>
    EncryptedWorkspaceStore(
        string databasePath,
        SqliteConnection connection)
    {
        DatabasePath = databasePath;
        _connection = connection;
    }

    public string DatabasePath { get; }

    public static async Task<EncryptedWorkspaceStore> CreateAsync(
        string databasePath,
        string passphrase,
        WorkspaceMetadata metadata,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);

        // GetFullPath makes a bare name such as "ws.db" resolve under the current directory, so
        // GetDirectoryName still returns a directory; CreateDirectory does nothing if it already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);

        // The open mode is ReadWriteCreate, so a missing file is created here, and CREATE TABLE IF
        // NOT EXISTS keeps any rows an existing file already has.
        var store = await OpenInternalAsync(databasePath, passphrase, cancellationToken).ConfigureAwait(false);
        await store.EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        // The with expression copies the record and replaces UpdatedAt, so the caller's own
        // UpdatedAt is never stored.
        await store.SaveMetadataAsync(metadata with { UpdatedAt = DateTimeOffset.UtcNow }, cancellationToken).ConfigureAwait(false);

        return store;
    }

    public static async Task<EncryptedWorkspaceStore> OpenAsync(
        string databasePath,
        string passphrase,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);

        // Checked first because ReadWriteCreate would otherwise silently create an empty database
        // at a mistyped path.
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException("Workspace database was not found.", databasePath);
        }

        EncryptedWorkspaceStore store;

        try
        {
            store = await OpenInternalAsync(databasePath, passphrase, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException ex)
        {
            throw new InvalidOperationException(
                "Workspace could not be opened. The passphrase may be incorrect.",
                ex);
        }

        // The store already holds an open connection here, so a failed validation must release it
        // before the exception leaves.
        try
        {
            await store.ValidateSchemaAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A refused workspace must not keep the file open.
            await store.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return store;
    }

    public async Task SaveMetadataAsync(
        WorkspaceMetadata metadata,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(metadata, JsonOptions);
        // Saving again overwrites the single metadata row instead of adding another.
        await UpsertSingletonAsync("workspace.metadata", json, cancellationToken).ConfigureAwait(false);
    }

    public async Task<WorkspaceMetadata?> LoadMetadataAsync(
        CancellationToken cancellationToken = default)
    {
        var json = await GetSingletonAsync("workspace.metadata", cancellationToken).ConfigureAwait(false);

        // A missing row gives null, and stored JSON "null" also deserializes to null.
        return json is null
            ? null
            : JsonSerializer.Deserialize<WorkspaceMetadata>(json, JsonOptions);
    }

    public async Task SaveReportDataAsync(
        ReportData reportData,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(reportData, JsonOptions);
        await UpsertSingletonAsync("report.data", json, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ReportData> LoadReportDataAsync(
        CancellationToken cancellationToken = default)
    {
        var json = await GetSingletonAsync("report.data", cancellationToken).ConfigureAwait(false);

        // Both a missing row and JSON that deserializes to null fall back to ReportData.Empty, so
        // callers never receive null.
        return json is null
            ? ReportData.Empty
            : JsonSerializer.Deserialize<ReportData>(json, JsonOptions) ?? ReportData.Empty;
    }

    public async Task SetSettingAsync(
        string key,
        string? value,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // The value column is NOT NULL, so a null value removes the setting and GetSettingAsync
        // then returns null.
        if (value is null)
        {
            await RemoveSettingAsync(key, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The prefix keeps settings apart from the fixed keys; key "theme" is stored as row
        // "setting.theme", so a setting cannot overwrite "report.data".
        await UpsertSingletonAsync($"setting.{key}", value, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> GetSettingAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        return await GetSingletonAsync($"setting.{key}", cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveSettingAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // Deleting a key that has no row affects zero rows and does not throw.
        await DeleteSingletonAsync($"setting.{key}", cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // With pooling off, disposing the connection closes the database file itself.
        await _connection.DisposeAsync().ConfigureAwait(false);
    }

    static async Task<EncryptedWorkspaceStore> OpenInternalAsync(
        string databasePath,
        string passphrase,
        CancellationToken cancellationToken)
    {
        // Initialises the native SQLite provider before the first connection is created; it runs
        // on every open.
        Batteries_V2.Init();

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = passphrase,
            // Without this, Dispose only returns the connection to the pool and the file stays
            // open, so a deleted and recreated workspace at the same path hits the old file.
            Pooling = false
        };

        // Pooling = false means each store gets its own connection and file handle.
        var connection = new SqliteConnection(builder.ToString());

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        var store = new EncryptedWorkspaceStore(databasePath, connection);
        await store.ConfigureConnectionAsync(cancellationToken).ConfigureAwait(false);

        return store;
    }

    async Task ConfigureConnectionAsync(CancellationToken cancellationToken)
    {
        // Foreign key enforcement is a per-connection setting in SQLite, so it is set on every
        // open.
        await ExecuteNonQueryAsync("PRAGMA foreign_keys = ON;", cancellationToken).ConfigureAwait(false);
        // DELETE mode removes the rollback journal after each transaction, leaving only the
        // database file on disk.
        await ExecuteNonQueryAsync("PRAGMA journal_mode = DELETE;", cancellationToken).ConfigureAwait(false);
    }

    async Task EnsureSchemaAsync(CancellationToken cancellationToken)
    {
        await ExecuteNonQueryAsync(
            """
            CREATE TABLE IF NOT EXISTS app_kv (
                key TEXT PRIMARY KEY NOT NULL,
                value TEXT NOT NULL,
                updated_utc TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // user_version lives in the database header and stays 0 in a new file until this runs
        // after the table is created.
        await ExecuteNonQueryAsync($"PRAGMA user_version = {CurrentSchemaVersion};", cancellationToken).ConfigureAwait(false);
    }

    async Task ValidateSchemaAsync(CancellationToken cancellationToken)
    {
        try
        {
            var schemaVersion = await ExecuteScalarAsync<long>(
                "PRAGMA user_version;",
                cancellationToken).ConfigureAwait(false);

            // A file that opens with the given password but was never initialised by CreateAsync
            // still has user_version 0 and is rejected here.
            if (schemaVersion <= 0)
            {
                throw new InvalidOperationException(
                    "Workspace database is encrypted but has no QuareVik schema.");
            }
        }
        catch (SqliteException ex)
        {
            // A SqliteException from this first read is reported with the same passphrase message
            // as a failed open.
            throw new InvalidOperationException(
                "Workspace could not be opened. The passphrase may be incorrect.",
                ex);
        }
    }

    async Task UpsertSingletonAsync(string key, string? value, CancellationToken cancellationToken)
    {
        await using var command = _connection.CreateCommand();

        // ON CONFLICT keeps one row per key; saving "report.data" twice updates value and
        // updated_utc in that row.
        command.CommandText =
            """
            INSERT INTO app_kv (key, value, updated_utc)
            VALUES ($key, $value, $updatedUtc)
            ON CONFLICT(key) DO UPDATE SET
                value = excluded.value,
                updated_utc = excluded.updated_utc;
            """;

        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        // The "O" format writes an ISO 8601 round-trip timestamp with offset, so updated_utc can
        // be parsed back exactly.
        command.Parameters.AddWithValue("$updatedUtc", DateTimeOffset.UtcNow.ToString("O"));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task<string?> GetSingletonAsync(string key, CancellationToken cancellationToken)
    {
        await using var command = _connection.CreateCommand();

        command.CommandText = "SELECT value FROM app_kv WHERE key = $key;";

        command.Parameters.AddWithValue("$key", key);

        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

        // ExecuteScalarAsync gives null when no row matches, and "as string" turns that into a
        // null return.
        return result as string;
    }

    async Task DeleteSingletonAsync(string key, CancellationToken cancellationToken)
    {
        await using var command = _connection.CreateCommand();

        command.CommandText = "DELETE FROM app_kv WHERE key = $key;";

        command.Parameters.AddWithValue("$key", key);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken)
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task<T> ExecuteScalarAsync<T>(string sql, CancellationToken cancellationToken)
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = sql;

        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

        // Null means no row came back and DBNull means the column was NULL; both are treated as an
        // error.
        if (result is null or DBNull)
        {
            throw new InvalidOperationException(
                "Expected a scalar database result, but the result was null.");
        }

        return (T)Convert.ChangeType(result, typeof(T));
    }
}
