using GardeVo.QuareVik.Core.Configuration;

namespace GardeVo.QuareVik.Storage.Services;

/// <summary>
/// Makes sure the program's data folder exists and can be written before anything is stored in it.
/// </summary>
public interface IApplicationDataStartupCheck
{
    Task RunAsync(CancellationToken cancellationToken = default);
}

public sealed class ApplicationDataStartupCheck(AppDataPaths paths) : IApplicationDataStartupCheck
{
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(paths.Root);
        Directory.CreateDirectory(paths.WorkspacesFolder);

        // A probe file proves the folder is writable; it throws when it is not, which stops the
        // migration that would otherwise run against it.
        var probePath = Path.Combine(paths.Root, $".write-check-{Guid.NewGuid():N}");
        await File.WriteAllTextAsync(probePath, "ok", cancellationToken).ConfigureAwait(false);
        File.Delete(probePath);
    }
}
