using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Configuration;
using GardeVo.QuareVik.Core.Services;

namespace GardeVo.QuareVik.Storage.Persistence;

/// <summary>
/// Brings the workspaces stored in the data folder to the schema EncryptedWorkspaceStore expects.
/// </summary>
public interface IDatabaseStartupMigration
{
    Task RunAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Each workspace folder holds workspace.quarevik.sqlite with its passphrase in workspace.key.
/// A database that opens but has no schema gets one, named after its folder; one that does not
/// open is logged and left as it is.
/// </summary>
public sealed class WorkspaceSchemaMigration(AppDataPaths paths, ILoggerService logger) : IDatabaseStartupMigration
{
    public const string DatabaseFileName = "workspace.quarevik.sqlite";
    public const string KeyFileName = "workspace.key";

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(paths.WorkspacesFolder))
        {
            return;
        }

        foreach (var folder in Directory.EnumerateDirectories(paths.WorkspacesFolder))
        {
            var databasePath = Path.Combine(folder, DatabaseFileName);
            var keyPath = Path.Combine(folder, KeyFileName);
            if (!File.Exists(databasePath) || !File.Exists(keyPath))
            {
                continue;
            }

            var passphrase = (await File.ReadAllTextAsync(keyPath, cancellationToken).ConfigureAwait(false)).Trim();
            try
            {
                await using var store = await EncryptedWorkspaceStore.OpenAsync(databasePath, passphrase, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException exception) when (exception.InnerException is null)
            {
                // Opened with its key but never given the schema.
                await using var store = await EncryptedWorkspaceStore.CreateAsync(
                    databasePath,
                    passphrase,
                    WorkspaceMetadata.Create(Path.GetFileName(folder)),
                    cancellationToken).ConfigureAwait(false);
                logger.LogInformation("Workspace {Folder} brought to the current schema.", folder);
            }
            catch (InvalidOperationException exception)
            {
                logger.LogWarning("Workspace {Folder} could not be opened with its key: {Reason}", folder, exception.Message);
            }
        }
    }
}
