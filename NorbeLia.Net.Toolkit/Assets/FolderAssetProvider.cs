/*
 * An asset store backed by a folder on disk. A name that resolves outside the folder is treated as
 * missing.
 */
namespace NorbeLia.Net.Toolkit.Assets;

public class FolderAssetProvider(string folderPath) : IAssetProvider
{
    private readonly string _root = Path.GetFullPath(folderPath);

    public Task<Stream?> TryOpenReadAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/')));
        Stream? stream = fullPath.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                         File.Exists(fullPath)
            ? File.OpenRead(fullPath)
            : null;
        return Task.FromResult(stream);
    }
}
