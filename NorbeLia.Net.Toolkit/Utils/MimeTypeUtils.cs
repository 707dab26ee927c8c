/*
 * Maps a file name's extension to the content type a browser expects.
 */
namespace NorbeLia.Net.Toolkit.Utils;

public static class MimeTypeUtils
{
    /// <summary>
    /// Keys keep the leading dot, as Path.GetExtension returns it, and the comparer makes ".PNG"
    /// and ".png" the same key.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".htm"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".mjs"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".txt"] = "text/plain; charset=utf-8",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".ico"] = "image/x-icon",
        [".woff"] = "font/woff",
        [".woff2"] = "font/woff2",
        [".ttf"] = "font/ttf",
        [".wasm"] = "application/wasm"
    };

    public static string GetContentType(string fileName)
    {
        // A name with no extension or an unlisted one, e.g. "README" (extension "") or "data.bin",
        // falls back to application/octet-stream; only text types carry charset=utf-8.
        return ContentTypes.GetValueOrDefault(Path.GetExtension(fileName), "application/octet-stream");
    }
}
