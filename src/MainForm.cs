/*
 * Reads a product link into a ProductContext, turns it into style packs with StylePromptFactory,
 * and lets the user pick a pack and send its prompts to Gemini together with the collected
 * reference pictures. Pictures come in from a file dialog, the clipboard or drag and drop, and
 * build up in _references until cleared. Every handler runs its work through RunAsync, which
 * disables the buttons with SetBusy, reports any error and then enables them again. Gemini jobs
 * also pass through RunGemini, which saves the returned records as PNG files before showing them.
 * One GeminiBrowserAutomation is created on first use and disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DralaTor;

/// <summary>
/// The main window: reads a BelreRix product, shows its three style packs, and runs the chosen
/// pack's prompts through Gemini with the attached reference pictures. Every run's records are
/// shown and their images saved the same way.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly TextBox _urlBox = new TextBox { Width = 520 };
    private readonly ComboBox _packBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox _documentBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly ListBox _promptList = new ListBox { Dock = DockStyle.Fill };
    private readonly ListBox _referenceList = new ListBox { Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel _resultsPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 300, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
    private readonly Label _statusLabel = new Label { AutoSize = true, Padding = new Padding(6, 8, 0, 0), Text = "请粘贴 BelreRix 产品链接。" };
    /// <summary>
    /// SetBusy toggles every button made by AddButton; _productButtons is the subset that also
    /// stays disabled while no product has been read.
    /// </summary>
    private readonly List<Button> _buttons = new List<Button>();
    private readonly List<Button> _productButtons = new List<Button>();
    /// <summary>
    /// Pictures build up across adds until cleared; each Gemini job gets its own list made with
    /// ToList, so adding a picture later does not change that job's list.
    /// </summary>
    private readonly List<ReferenceImage> _references = new List<ReferenceImage>();
    /// <summary>
    /// Index-aligned with the items of _packBox, which is what lets SelectedPack look a pack up by
    /// SelectedIndex.
    /// </summary>
    private List<StylePack> _packs = new List<StylePack>();
    private ProductContext _product;
    /// <summary>
    /// Null until the Automation property is first read, so only the close handler has to check it
    /// for null.
    /// </summary>
    private GeminiBrowserAutomation _automation;

    public MainForm()
    {
        Text = "BelreRix Gemini 提示词生成器";
        ClientSize = new Size(1200, 820);

        var side = new TableLayoutPanel { Dock = DockStyle.Right, Width = 380, ColumnCount = 1, RowCount = 5 };
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        side.Controls.Add(new Label { Text = "提示词（选中一条后点“生成选中提示词”）", AutoSize = true });
        side.Controls.Add(_promptList);
        side.Controls.Add(new Label { Text = "参考图（也可把图片文件或图片链接拖进窗口）", AutoSize = true });
        side.Controls.Add(_referenceList);
        var referenceButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        AddButton(referenceButtons, "添加参考图", false, OnAddReferenceClick);
        AddButton(referenceButtons, "粘贴图片", false, OnPasteReferenceClick);
        AddButton(referenceButtons, "清空参考图", false, OnClearReferencesClick);
        side.Controls.Add(referenceButtons);

        var productRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        productRow.Controls.Add(new Label { Text = "产品链接：", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        productRow.Controls.Add(_urlBox);
        // AddButton returns the button, so it can become AcceptButton and pressing Enter reads the
        // product.
        AcceptButton = AddButton(productRow, "读取产品", false, OnReadProductClick);
        productRow.Controls.Add(new Label { Text = "风格：", AutoSize = true, Padding = new Padding(12, 6, 0, 0) });
        productRow.Controls.Add(_packBox);
        AddButton(productRow, "保存文档", true, OnSaveDocumentClick);

        var geminiRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        AddButton(geminiRow, "登录/打开 Gemini", false, OnOpenGeminiClick);
        AddButton(geminiRow, "生成选中提示词", true, OnRunPromptClick);
        // Each of these lambdas picks only the automation call; RunGemini supplies the automation
        // and the pack selected at click time, then saves and shows what the call returns.
        AddButton(geminiRow, "批量生成", true, (sender, e) => RunGemini((automation, pack) => automation.RunPromptBatchAsync(pack.Prompts, _references.ToList())));
        // The pack's theme count is passed as the number of images expected back.
        AddButton(geminiRow, "一次生成五张", true, (sender, e) => RunGemini((automation, pack) => automation.RunMasterPromptAsync(pack.MasterPrompt, _references.ToList(), pack.Themes.Count)));
        AddButton(geminiRow, "连续生成", true, (sender, e) => RunGemini((automation, pack) => automation.RunCampaignAsync(pack.MasterPrompt, pack.ContinuationPrompts, _references.ToList(), pack.Themes.Count)));
        // Sends no prompt, but it is still a product button because it needs the selected pack's
        // theme count.
        AddButton(geminiRow, "找回页面图片", true, (sender, e) => RunGemini((automation, pack) => automation.RecoverGeneratedImagesFromActivePageAsync(pack.Themes.Count)));
        geminiRow.Controls.Add(_statusLabel);

        // Docking runs from the last control added to the first, so the fill comes first.
        Controls.Add(_documentBox);
        Controls.Add(side);
        Controls.Add(_resultsPanel);
        Controls.Add(geminiRow);
        Controls.Add(productRow);

        _packBox.SelectedIndexChanged += OnPackChanged;
        // EnableDrop walks the controls that exist now, so it has to run after every control above
        // has been added; a control added later would not accept drops.
        EnableDrop(this);
        FormClosed += (sender, e) =>
        {
            if (_automation != null)
            {
                _automation.Dispose();
            }
        };
        // With _product still null, this enables only the buttons that need no product and leaves
        // the style box disabled.
        SetBusy(false);
    }

    private StylePack SelectedPack
    {
        // An index of -1, meaning nothing is selected, gives null rather than an index error.
        get { return _packBox.SelectedIndex >= 0 ? _packs[_packBox.SelectedIndex] : null; }
    }

    /// <summary>
    /// Writes the pack's document as UTF-8 text in the desktop output folder and returns its path.
    /// </summary>
    internal static string SaveDocument(ProductContext product, StylePack pack)
    {
        AppPaths.EnsureDesktopOutputReady();
        // The name is the product name, a space and the pack label, passed through MakeSafe, so
        // saving the same product and pack again writes to the same path.
        var path = Path.Combine(AppPaths.DesktopOutputDir, FileNameHelper.MakeSafe(product.ProductName + " " + pack.Label) + ".txt");
        File.WriteAllText(path, pack.DocumentText, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Saves each record's image as PNG in the generated-images folder, named from the product, the
    /// pack key and the record's 1-based index, and keeps that file name as the record's Caption.
    /// </summary>
    internal static void SaveRecords(List<GeneratedImageRecord> records, string productName, string packKey)
    {
        AppPaths.EnsureDesktopOutputReady();
        // The index counts every record, including skipped ones, so file numbers follow position:
        // if the second of three records failed, the files end in -1 and -3.
        for (var i = 0; i < records.Count; i++)
        {
            if (records[i].Image == null)
            {
                // A record with no image, an error record, gets no file and keeps its Caption.
                continue;
            }

            // For example, the third record of pack "v1" becomes MakeSafe of "<product>-v1-3" plus
            // ".png"; a later run of the same pack produces the same names.
            var name = FileNameHelper.MakeSafe(productName + "-" + packKey + "-" + (i + 1)) + ".png";
            records[i].Image.Save(Path.Combine(AppPaths.GeneratedImagesDir, name), ImageFormat.Png);
            // Done after the save, so ShowRecords labels each picture with its file name.
            records[i].Caption = name;
        }
    }

    /// <summary>
    /// Registers the button for SetBusy; needsProduct adds it to the group that stays disabled
    /// until a product is read.
    /// </summary>
    private Button AddButton(Control parent, string text, bool needsProduct, EventHandler onClick)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += onClick;
        parent.Controls.Add(button);
        _buttons.Add(button);
        if (needsProduct)
        {
            _productButtons.Add(button);
        }
        return button;
    }

    private void SetBusy(bool busy)
    {
        foreach (var button in _buttons)
        {
            // For example, before any read, "读取产品" is enabled but "保存文档" is not; while busy, every
            // button is disabled.
            button.Enabled = !busy && (_product != null || !_productButtons.Contains(button));
        }
        _packBox.Enabled = !busy && _product != null;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>
    /// Runs one job with the buttons disabled. Its error, such as the parser's message for a bad
    /// link, shows in a message box and the window stays usable.
    /// </summary>
    private async Task RunAsync(string status, Func<Task> work)
    {
        // Only the buttons and the style box are disabled; the drop handlers stay wired up.
        SetBusy(true);
        _statusLabel.Text = status;
        try
        {
            // In WinForms the await returns to the UI thread, so work can update controls
            // directly.
            await work();
        }
        catch (Exception ex)
        {
            // The message shows both in the status line and in a modal box; the status keeps it
            // after the box is closed.
            _statusLabel.Text = "出错：" + ex.Message;
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on success and on failure, and reads _product again, so a successful read
            // enables the product buttons here.
            SetBusy(false);
        }
    }

    private async void OnReadProductClick(object sender, EventArgs e)
    {
        await RunAsync("正在读取产品…", async () =>
        {
            // FetchAsync throws for text that is not a link or for a foreign host; RunAsync shows
            // that message, and the old product and packs stay in place because they are replaced
            // only after this succeeds.
            var product = await BelreRixProductParser.FetchAsync(_urlBox.Text.Trim());
            _packs = StylePromptFactory.BuildAll(product);
            _product = product;
            _packBox.Items.Clear();
            _packBox.Items.AddRange(_packs.Select(pack => (object)pack.Label).ToArray());
            // Setting the index raises SelectedIndexChanged, so OnPackChanged fills the document
            // and prompt list; this assumes BuildAll returned at least one pack.
            _packBox.SelectedIndex = 0;
            _statusLabel.Text = "已读取：" + product.ProductName;
        });
    }

    private void OnPackChanged(object sender, EventArgs e)
    {
        var pack = SelectedPack;
        // Runs only when the index changes; a null pack here would throw.
        _documentBox.Text = pack.DocumentText;
        _promptList.Items.Clear();
        // The list shows "Prompt 1", "Prompt 2" and so on rather than the text, and each position
        // lines up with pack.Prompts.
        _promptList.Items.AddRange(pack.Prompts.Select((prompt, index) => (object)("Prompt " + (index + 1))).ToArray());
        _promptList.SelectedIndex = 0;
    }

    private async void OnSaveDocumentClick(object sender, EventArgs e)
    {
        await RunAsync("正在保存文档…", () =>
        {
            var path = SaveDocument(_product, SelectedPack);
            _statusLabel.Text = "文档已保存：" + path;
            // The save is synchronous, so a finished task fits it to the Func<Task> that RunAsync
            // expects.
            return Task.FromResult(0);
        });
    }

    private GeminiBrowserAutomation Automation
    {
        get
        {
            // Created on first use, whether that is the open button or a Gemini job, and then
            // reused by every later job.
            if (_automation == null)
            {
                _automation = new GeminiBrowserAutomation();
            }
            return _automation;
        }
    }

    private async void OnOpenGeminiClick(object sender, EventArgs e)
    {
        await RunAsync("正在打开 Gemini…", async () =>
        {
            await Automation.LaunchChromeAsync();
            _statusLabel.Text = "Gemini 已打开，请在专用浏览器窗口中完成登录。";
        });
    }

    private void OnRunPromptClick(object sender, EventArgs e)
    {
        // With no prompt selected, SelectedIndex is -1 and this falls back to 0; the index is
        // taken before the job starts.
        var index = Math.Max(0, _promptList.SelectedIndex);
        // The single record is wrapped in a list so that RunGemini's save-and-show path works the
        // same for single and batch runs.
        RunGemini(async (automation, pack) => new List<GeneratedImageRecord>
        {
            await automation.RunPromptAsync(pack.Prompts[index], _references.ToList())
        });
    }

    /// <summary>
    /// The one result path of every Gemini job: the records are saved, then shown.
    /// </summary>
    private async void RunGemini(Func<GeminiBrowserAutomation, StylePack, Task<List<GeneratedImageRecord>>> job)
    {
        // Product and pack are taken once, before the await, so the job, the file names and the
        // pack key all refer to the same selection.
        var product = _product;
        var pack = SelectedPack;
        await RunAsync("Gemini 正在生成，请勿操作专用浏览器窗口…", async () =>
        {
            var records = await job(Automation, pack);
            // Saving comes first because it sets each record's Caption to the file name that
            // ShowRecords then displays.
            SaveRecords(records, product.ProductName, pack.Key);
            ShowRecords(records);
            _statusLabel.Text = string.Format("返回 {0} 条结果，图片已保存到 {1}", records.Count, AppPaths.GeneratedImagesDir);
        });
    }

    private void ShowRecords(List<GeneratedImageRecord> records)
    {
        // A disposed control removes itself from its parent's Controls, so the loop walks a ToList
        // copy instead of the live collection.
        foreach (Control old in _resultsPanel.Controls.Cast<Control>().ToList())
        {
            old.Dispose();
        }

        foreach (var record in records)
        {
            var cell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
            if (record.Image != null)
            {
                // 410 by 230 matches the banner proportions; Zoom fits the whole image into the
                // box without changing its proportions.
                cell.Controls.Add(new PictureBox { Image = record.Image, Size = new Size(410, 230), SizeMode = PictureBoxSizeMode.Zoom });
                cell.Controls.Add(new Label { Text = record.Caption, AutoSize = true });
            }
            else
            {
                // A maximum height of 0 sets no height limit, so long error text wraps at 410
                // pixels and the label grows downward.
                cell.Controls.Add(new Label { Text = record.Error, ForeColor = Color.DarkRed, MaximumSize = new Size(410, 0), AutoSize = true });
            }
            _resultsPanel.Controls.Add(cell);
        }
    }

    private async void OnAddReferenceClick(object sender, EventArgs e)
    {
        using (var dialog = new OpenFileDialog { Multiselect = true, Title = "选择参考图", Filter = "图片|*.png;*.jpg;*.jpeg;*.webp;*.bmp|所有文件|*.*" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            var files = dialog.FileNames;
            // WhenAll reads the files concurrently and returns them in selection order; if any one
            // fails, the await throws and none of them is added.
            await AddReferencesAsync(() => Task.WhenAll(files.Select(ReferenceImage.FromFileAsync)));
        }
    }

    private async void OnPasteReferenceClick(object sender, EventArgs e)
    {
        await AddReferencesAsync(() =>
        {
            var image = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
            if (image == null)
            {
                // Thrown inside load, so it reaches RunAsync's catch and appears as a message
                // rather than crashing the handler.
                throw new InvalidOperationException("剪贴板里没有图片。");
            }
            // A clipboard image that is not already a Bitmap is copied into one; WhenAll wraps the
            // single result in the array that AddReferencesAsync expects.
            return Task.WhenAll(ReferenceImage.FromBitmapAsync(image as Bitmap ?? new Bitmap(image), "pasted.png"));
        });
    }

    private void OnClearReferencesClick(object sender, EventArgs e)
    {
        // The list and its display are cleared together so they stay aligned.
        _references.Clear();
        _referenceList.Items.Clear();
    }

    private void EnableDrop(Control control)
    {
        control.AllowDrop = true;
        // Files and text are both offered as a copy; anything else shows the no-drop cursor.
        control.DragEnter += (sender, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Every control, however deeply nested, gets this same handler, so a drop anywhere in the
        // window adds references.
        control.DragDrop += OnDropReference;
        foreach (Control child in control.Controls)
        {
            EnableDrop(child);
        }
    }

    /// <summary>
    /// Dropped files are read from disk; a dropped link (a web image dragged from a browser) is
    /// downloaded.
    /// </summary>
    private async void OnDropReference(object sender, DragEventArgs e)
    {
        // When files are present, they take priority over any text in the same drop.
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (files != null && files.Length > 0)
        {
            await AddReferencesAsync(() => Task.WhenAll(files.Select(ReferenceImage.FromFileAsync)));
            return;
        }

        // Convert.ToString turns a missing text entry into an empty string, so the length check
        // below skips it.
        var link = Convert.ToString(e.Data.GetData(DataFormats.Text)).Trim();
        if (link.Length > 0)
        {
            // Any dropped text counts as a link; if the download fails, the error is shown through
            // RunAsync.
            await AddReferencesAsync(() => Task.WhenAll(ReferenceImage.FromUrlAsync(link)));
        }
    }

    private async Task AddReferencesAsync(Func<Task<ReferenceImage[]>> load)
    {
        await RunAsync("正在添加参考图…", async () =>
        {
            var added = await load();
            // Added only after every load has succeeded, keeping _references and the displayed
            // names in the same order.
            _references.AddRange(added);
            _referenceList.Items.AddRange(added.Select(reference => (object)reference.Name).ToArray());
            _statusLabel.Text = "参考图：" + _references.Count + " 张";
        });
    }
}
