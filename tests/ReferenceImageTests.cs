/*
 * Check ReferenceImage's three loaders: a file named and typed by its extension, a bitmap encoded
 * as PNG, and a picture downloaded from a link, each ending as a base64 data URL.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class ReferenceImageTests
{
    [Theory]
    [InlineData("shot.png", "image/png")]
    [InlineData("shot.webp", "image/webp")]
    [InlineData("shot.bmp", "image/bmp")]
    [InlineData("shot.jpeg", "image/jpeg")]
    public async Task FromFileAsync_names_the_file_types_it_by_extension_and_embeds_its_bytes(string name, string mimeType)
    {
        // A new folder under a fresh Guid on each run keeps the theory's cases from reading each
        // other's files.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Four arbitrary bytes, not a valid image, so the data URL must carry the file's bytes
        // unchanged.
        var bytes = new byte[] { 1, 2, 3, 250 };
        File.WriteAllBytes(Path.Combine(folder, name), bytes);

        var reference = await ReferenceImage.FromFileAsync(Path.Combine(folder, name));

        Assert.Equal(name, reference.Name);
        Assert.Equal(mimeType, reference.MimeType);
        Assert.Equal("data:" + mimeType + ";base64," + Convert.ToBase64String(bytes), reference.DataUrl);
    }

    [Fact]
    public async Task FromBitmapAsync_gives_a_png_data_url_that_decodes_to_the_bitmap_size()
    {
        using (var bitmap = new Bitmap(30, 20))
        {
            var reference = await ReferenceImage.FromBitmapAsync(bitmap, "pasted.png");

            Assert.Equal("pasted.png", reference.Name);
            Assert.StartsWith("data:image/png;base64,", reference.DataUrl);
            // Decoding the data URL back shows that the PNG keeps the 30 by 20 size.
            using (var decoded = ImageHelper.FromDataUrl(reference.DataUrl))
            {
                Assert.Equal(new Size(30, 20), decoded.Size);
            }
        }
    }

    [Fact]
    public async Task FromUrlAsync_downloads_a_dragged_product_picture()
    {
        var reference = await ReferenceImage.FromUrlAsync("https://www.belrerix.com/images/atlas-a1.png");

        Assert.Equal("dragged.png", reference.Name);
        // The downloaded bytes must equal the TestFiles.Stub file exactly.
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(TestFiles.Stub("site/atlas-a1.png"))), reference.DataUrl);
    }
}
