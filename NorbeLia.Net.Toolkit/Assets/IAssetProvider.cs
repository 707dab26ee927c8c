/*
 * Read-only access to a store of named files, such as the UI's assets or the web root. Names use
 * forward slashes and are relative to the store.
 */
namespace NorbeLia.Net.Toolkit.Assets;

public interface IAssetProvider
{
    // Null when the store has no such file.
    Task<Stream?> TryOpenReadAsync(string path, CancellationToken cancellationToken);

    async Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken)
    {
        return await TryOpenReadAsync(path, cancellationToken).ConfigureAwait(false)
               ?? throw new AssetNotFoundException($"There is no '{path}' in the store.");
    }
}

public class AssetNotFoundException(string message) : FileNotFoundException(message);
