/*
 * Tests start-up and output: the data folders and the main window's first button states, writing a
 * style pack's document text, and saving generated images as PNG files. Files are written to the
 * AppPaths folders themselves, not to temporary ones.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DralaTor;
using Xunit;

public class StartAndOutputTests
{
    [Fact]
    public void Start_prepares_the_data_folders_and_opens_the_main_window_with_product_buttons_disabled()
    {
        AppPaths.EnsureReady();
        Assert.True(Directory.Exists(AppPaths.ChromeProfileDir));
        Assert.True(Directory.Exists(AppPaths.ProductCatalogDetailCacheDir));

        using (var form = new MainForm())
        {
            form.Show();
            // ToDictionary keys on button text, so two buttons with the same text would make this
            // throw.
            var buttons = Descendants(form).OfType<Button>().ToDictionary(button => button.Text);
            Assert.True(form.Visible);
            Assert.True(buttons["读取产品"].Enabled);
            Assert.True(buttons["登录/打开 Gemini"].Enabled);
            Assert.False(buttons["保存文档"].Enabled);
            Assert.False(buttons["生成选中提示词"].Enabled);
        }
    }

    [Fact]
    public void SaveDocument_writes_the_pack_document_as_utf8_text_named_from_product_and_label()
    {
        var product = new ProductContext { ProductName = "Atlas A1 200Th/s", SellingPointsEn = new List<string>() };
        // Index 1 is the second pack, which shows up as V2 in the expected file name.
        var pack = StylePromptFactory.BuildAll(product)[1];

        var path = MainForm.SaveDocument(product, pack);

        // The "/" in "200Th/s" becomes "_" in the file name.
        Assert.Equal(Path.Combine(AppPaths.DesktopOutputDir, "Atlas A1 200Th_s V2 高端极简版.txt"), path);
        Assert.Equal(pack.DocumentText, File.ReadAllText(path, Encoding.UTF8));
    }

    [Fact]
    public void SaveRecords_saves_each_image_as_png_and_keeps_its_file_name_as_caption()
    {
        var failed = new GeneratedImageRecord { Status = "error", Error = "Missing batch result." };
        var done = new GeneratedImageRecord { Status = "done", Image = new Bitmap(41, 23) };

        MainForm.SaveRecords(new List<GeneratedImageRecord> { failed, done }, "Atlas A1", "v5");

        // The failed record gets no caption, and the done record's suffix 2 matches its second
        // place in the list.
        Assert.Null(failed.Caption);
        Assert.Equal("Atlas A1-v5-2.png", done.Caption);
        // Image.FromFile keeps the file locked until the image is disposed, so it sits in a using
        // block.
        using (var saved = Image.FromFile(Path.Combine(AppPaths.GeneratedImagesDir, done.Caption)))
        {
            Assert.Equal(ImageFormat.Png, saved.RawFormat);
            Assert.Equal(new Size(41, 23), saved.Size);
        }
    }

    private static IEnumerable<Control> Descendants(Control parent)
    {
        // Walks the tree depth-first, so each child comes before its own children and buttons
        // nested in panels are found too.
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
    }
}
