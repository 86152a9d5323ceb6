/*
 * Turns reference images from a file path, an in-memory bitmap or a downloaded URL into base64
 * data URLs, each built on the thread pool through Task.Run. It also decodes data URLs back into
 * standalone bitmaps for generated-image records. The MIME type always comes from a file
 * extension, or from an extension guessed from the URL text, and falls back to JPEG. A file-name
 * sanitizer and a string property bag of product details complete the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class ReferenceImage
{
    public string FilePath { get; set; }
    public string Name { get; set; }
    public string MimeType { get; set; }
    public string DataUrl { get; set; }

    /// <summary>
    /// The whole file is read into memory. The MIME type comes from the extension, not the file
    /// contents, so a PNG saved as photo.jpg is labelled image/jpeg. File errors surface when the
    /// task is awaited.
    /// </summary>
    public static async Task<ReferenceImage> FromFileAsync(string filePath)
    {
        return await Task.Run(() =>
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            string mime = GetMimeType(filePath);
            return new ReferenceImage
            {
                FilePath = filePath,
                Name = Path.GetFileName(filePath),
                MimeType = mime,
                DataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(bytes)
            };
        });
    }

    public static async Task<ReferenceImage> FromBitmapAsync(Bitmap bitmap, string name)
    {
        return await Task.Run(() =>
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Any bitmap is re-encoded as PNG whatever its source format, which is why
                // MimeType is fixed to image/png. An empty FilePath marks an image with no file
                // behind it.
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return new ReferenceImage
                {
                    FilePath = string.Empty,
                    Name = name,
                    MimeType = "image/png",
                    DataUrl = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray())
                };
            }
        });
    }

    public static async Task<ReferenceImage> FromUrlAsync(string url)
    {
        return await Task.Run(() =>
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0";
                // The type is guessed from the URL text alone; response headers and downloaded
                // bytes are not inspected.
                byte[] bytes = client.DownloadData(url);
                string ext = GuessExtension(url);
                // Prefixing "image" turns the guessed extension into a name GetMimeType can parse,
                // for example ".webp" becomes "image.webp" and then "image/webp".
                string mime = GetMimeType("image" + ext);
                return new ReferenceImage
                {
                    FilePath = string.Empty,
                    Name = "dragged" + ext,
                    MimeType = mime,
                    DataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(bytes)
                };
            }
        });
    }

    private static string GuessExtension(string url)
    {
        string lower = (url ?? string.Empty).ToLowerInvariant();
        // Matching is by substring anywhere in the lowercased URL, so check order decides ties: a
        // URL containing both ".png" and ".webp" yields ".png". Anything unmatched, including
        // ".gif", becomes ".jpg".
        if (lower.Contains(".png")) return ".png";
        if (lower.Contains(".webp")) return ".webp";
        if (lower.Contains(".bmp")) return ".bmp";
        return ".jpg";
    }

    private static string GetMimeType(string pathOrName)
    {
        // A name without an extension gives an empty string and lands on image/jpeg. The argument
        // must be non-null, since Path.GetExtension(null) returns null.
        string ext = Path.GetExtension(pathOrName).ToLowerInvariant();
        switch (ext)
        {
            case ".png": return "image/png";
            case ".webp": return "image/webp";
            case ".bmp": return "image/bmp";
            default: return "image/jpeg";
        }
    }
}

internal sealed class GeneratedImageRecord
{
    public string Status { get; set; }
    public string Caption { get; set; }
    public string Error { get; set; }
    public string DataUrl { get; set; }
    public Image Image { get; set; }

    /// <summary>
    /// The image is decoded immediately, so a malformed data URL throws here rather than producing
    /// a record.
    /// </summary>
    public static GeneratedImageRecord FromDataUrl(string dataUrl)
    {
        return new GeneratedImageRecord
        {
            Status = "done",
            DataUrl = dataUrl,
            Image = ImageHelper.FromDataUrl(dataUrl)
        };
    }
}

internal static class ImageHelper
{
    public static Image FromDataUrl(string dataUrl)
    {
        // Everything after the first comma is treated as base64, so "data:image/png;base64,iVBO"
        // decodes "iVBO". A string without a comma is decoded whole as bare base64.
        int comma = dataUrl.IndexOf(',');
        string base64 = comma >= 0 ? dataUrl.Substring(comma + 1) : dataUrl;
        byte[] bytes = Convert.FromBase64String(base64);
        using (MemoryStream ms = new MemoryStream(bytes))
        using (Image img = Image.FromStream(ms))
        {
            // The new bitmap holds its own copy of the pixels, so it stays usable after the stream
            // and the decoded image are disposed; GDI+ needs the stream to stay open for the life
            // of an image loaded from it, and a clone of that image may still read from it.
            return new Bitmap(img);
        }
    }
}

internal static class FileNameHelper
{
    public static string MakeSafe(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid character is replaced one for one with '_' before trimming, so on Windows
        // "a/b?" becomes "a_b_". Null, empty or whitespace-only input gives "output".
        string safe = new string((name ?? string.Empty).Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "output" : safe;
    }
}

internal sealed class ProductContext
{
    public string OriginalUrl { get; set; }
    public string ScrapeUrl { get; set; }
    public string ProductName { get; set; }
    public string Algorithm { get; set; }
    public string Coin { get; set; }
    public string Hashrate { get; set; }
    public string Power { get; set; }
    public string Efficiency { get; set; }
    public string Voltage { get; set; }
    public string Network { get; set; }
    public string Noise { get; set; }
    public string Dimensions { get; set; }
    public string Weight { get; set; }
    public string Warranty { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Every member is a plain settable string except this list, which starts out null.
    /// </summary>
    public List<string> SellingPointsEn { get; set; }
}
