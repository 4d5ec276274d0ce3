/*
 * Three holders each pair a picked file's name with an open content stream, and PickedXmlFile also
 * carries a local path. Each holder owns its stream: disposing the holder asynchronously disposes
 * the stream. The stream must therefore stay in use only until the holder is disposed.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed class PickedBatchXmlFile : IAsyncDisposable
{
    public PickedBatchXmlFile(string fileName, Stream content)
    {
        FileName = fileName;
        Content = content;
    }

    public string FileName { get; }

    public Stream Content { get; }

    /// <summary>
    /// ConfigureAwait(false) skips resuming on the captured context, which is fine because nothing
    /// runs after the await.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Content.DisposeAsync().ConfigureAwait(false);
    }
}

public sealed class PickedSectionImportFile : IAsyncDisposable
{
    public PickedSectionImportFile(string fileName, Stream content)
    {
        FileName = fileName;
        Content = content;
    }

    public string FileName { get; }

    public Stream Content { get; }

    public async ValueTask DisposeAsync()
    {
        await Content.DisposeAsync().ConfigureAwait(false);
    }
}

public sealed class PickedXmlFile : IAsyncDisposable
{
    public PickedXmlFile(string fileName, string localPath, Stream content)
    {
        FileName = fileName;
        LocalPath = localPath;
        Content = content;
    }

    public string FileName { get; }

    public string LocalPath { get; }

    public Stream Content { get; }

    public async ValueTask DisposeAsync()
    {
        await Content.DisposeAsync().ConfigureAwait(false);
    }
}
