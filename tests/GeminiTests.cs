/*
 * Drive GeminiBrowserAutomation through a launched browser page and check the records it returns:
 * status, error text, image proportions, pixel colours and bright-pixel counts. GeminiFixture
 * creates one automation, launches the browser once and builds the first style pack of a product;
 * the "Gemini" collection shares that fixture, so the GeminiTests run one after another on the
 * same page. GeminiAutomationGuardTests need no browser: they check input guards, and that a
 * DevToolsConnection fails a pending command when its peer closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DralaTor;
using WelveLia;
using Xunit;

/// <summary>
/// One Chromium on the Gemini stand-in, opened as the program opens it and shared by the tests
/// that drive it, one at a time.
/// </summary>
public sealed class GeminiFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before any test in the collection.
    /// </summary>
    internal GeminiBrowserAutomation Automation { get; private set; }
    internal StylePack Pack { get; private set; }

    public async Task InitializeAsync()
    {
        AppPaths.EnsureReady();
        Automation = new GeminiBrowserAutomation();
        await Automation.LaunchChromeAsync();
        // The first pack from BuildAll, which has five themes, so the tests below expect five
        // banners.
        Pack = StylePromptFactory.BuildAll(await BelreRixProductParser.FetchAsync("https://www.belrerix.com/products/atlas-a1"))[0];
    }

    public Task DisposeAsync()
    {
        Automation.Dispose();
        // pkill -f matches the full command line, so this ends every process started with the
        // automation's profile folder.
        using (var kill = Process.Start("pkill", "-f " + AppPaths.ChromeProfileDir))
        {
            kill.WaitForExit();
        }
        return Task.FromResult(0);
    }
}

/// <summary>
/// The name must match the [Collection("Gemini")] attribute below; xUnit then creates one
/// GeminiFixture for the collection and runs its tests one at a time.
/// </summary>
[CollectionDefinition("Gemini")]
public class GeminiCollection : ICollectionFixture<GeminiFixture>
{
}

[Collection("Gemini")]
public class GeminiTests
{
    /// <summary>
    /// The two headlines tell banners apart: with BrightPixels given 98 and 120, the short one
    /// counts 0 and the long one more than 20.
    /// </summary>
    private const string ShortHeadline = "Headline: Short.";
    private const string LongHeadline = "Headline: A much longer headline that wraps onto three lines.";
    private readonly GeminiFixture _gemini;
    private readonly List<ReferenceImage> _none = new List<ReferenceImage>();

    public GeminiTests(GeminiFixture gemini)
    {
        _gemini = gemini;
    }

    [Fact]
    public async Task LaunchChromeAsync_opens_the_Gemini_tab_that_ConnectAsync_finds()
    {
        // Launches again on the fixture's automation, which is already running, and checks that
        // ConnectAsync still finds the app tab.
        await _gemini.Automation.LaunchChromeAsync();

        Assert.Equal("https://gemini.google.com/app", await _gemini.Automation.ConnectAsync());
    }

    [Fact]
    public async Task RunPromptAsync_gives_one_banner_of_410_by_230()
    {
        var record = await _gemini.Automation.RunPromptAsync(_gemini.Pack.Prompts[0], _none);

        Assert.Equal("done", record.Status);
        // Cross-multiplied so that no division rounds: a 410 by 230 or 820 by 460 image passes,
        // but 400 by 230 does not.
        Assert.Equal(410 * record.Image.Height, 230 * record.Image.Width);
    }

    [Fact]
    public async Task RunPromptAsync_draws_the_attached_reference_picture_into_the_banner()
    {
        var reference = await ReferenceImage.FromFileAsync(TestFiles.Stub("site/atlas-a1.png"));

        var record = await _gemini.Automation.RunPromptAsync(_gemini.Pack.Prompts[0], new List<ReferenceImage> { reference });

        // The stand-in fits the picture into the banner's right half; its orange fan sits at the centre.
        var fan = ((Bitmap)record.Image).GetPixel(310, 115);
        // The pixel read above is (310, 115): on a 410-wide banner the right half runs from x 205
        // to 410, with its middle near 307, and 115 is half of 230; the ranges accept a band of
        // orange.
        Assert.InRange(fan.R, 215, 255);
        Assert.InRange(fan.G, 115, 165);
        Assert.InRange(fan.B, 15, 65);
    }

    [Fact]
    public async Task RunPromptBatchAsync_gives_one_record_per_prompt_in_their_order()
    {
        var records = await _gemini.Automation.RunPromptBatchAsync(new List<string> { ShortHeadline, LongHeadline }, _none);

        // Comparing the status sequence shows both record count and order; the pixel checks then
        // show which prompt produced which banner.
        Assert.Equal(new[] { "done", "done" }, records.Select(record => record.Status));
        // Only the long headline reaches a third text line.
        Assert.Equal(0, TestFiles.BrightPixels(records[0].Image, 98, 120));
        Assert.True(TestFiles.BrightPixels(records[1].Image, 98, 120) > 20);
    }

    [Fact]
    public async Task RunPromptBatchAsync_keeps_a_failed_prompt_as_an_error_record_in_its_place()
    {
        // An empty prompt fails on its own, and the prompt after it still runs.
        var records = await _gemini.Automation.RunPromptBatchAsync(new List<string> { string.Empty, ShortHeadline }, _none);

        Assert.Equal(new[] { "error", "done" }, records.Select(record => record.Status));
        // The error is the exception message, a newline, then the diagnostics in the format that
        // JsonNavigatorTests checks.
        Assert.StartsWith("Missing prompt payload." + Environment.NewLine + "页面信息：Gemini | https://gemini.google.com/app", records[0].Error);
        Assert.Null(records[0].Image);
    }

    [Fact]
    public async Task RunMasterPromptAsync_gives_five_distinct_banners_from_one_response()
    {
        var records = await _gemini.Automation.RunMasterPromptAsync(_gemini.Pack.MasterPrompt, _none, _gemini.Pack.Themes.Count);

        Assert.Equal(5, records.Count);
        // Distinct data URLs show five different images rather than one image repeated.
        Assert.Equal(5, records.Select(record => record.DataUrl).Distinct().Count());
    }

    [Fact]
    public async Task RunCampaignAsync_gives_five_banners()
    {
        var records = await _gemini.Automation.RunCampaignAsync(_gemini.Pack.MasterPrompt, _gemini.Pack.ContinuationPrompts, _none, _gemini.Pack.Themes.Count);

        Assert.Equal(5, records.Count);
        Assert.All(records, record => Assert.Equal("done", record.Status));
    }

    [Fact]
    public async Task RunCampaignAsync_sends_continuation_prompts_until_the_expected_count()
    {
        // The master prompt names only Images 1 and 2, so reaching 3 records needs at least one
        // continuation prompt.
        var master = "Image 1" + Environment.NewLine + ShortHeadline + Environment.NewLine + "Image 2" + Environment.NewLine + ShortHeadline;

        // The continuation prompts stand one for each image, so Image 3 gets the third.
        var records = await _gemini.Automation.RunCampaignAsync(master, new List<string> { ShortHeadline, ShortHeadline, LongHeadline }, _none, 3);

        Assert.Equal(3, records.Count);
        Assert.Equal(0, TestFiles.BrightPixels(records[1].Image, 98, 120));
        Assert.True(TestFiles.BrightPixels(records[2].Image, 98, 120) > 20);
    }

    [Fact]
    public async Task RecoverGeneratedImagesFromActivePageAsync_gives_the_latest_banners_on_the_page_up_to_the_count()
    {
        // Puts five banners on the page first so that there is something to recover.
        await _gemini.Automation.RunMasterPromptAsync(_gemini.Pack.MasterPrompt, _none, _gemini.Pack.Themes.Count);

        // Asks for 2 of the 5 on the page, so the count caps the result.
        var records = await _gemini.Automation.RecoverGeneratedImagesFromActivePageAsync(2);

        Assert.Equal(2, records.Count);
        Assert.All(records, record => Assert.Equal(new Size(410, 230), record.Image.Size));
    }

    [Fact]
    public async Task A_protocol_error_reply_becomes_an_InvalidOperationException()
    {
        string version;
        using (var client = new WebClient())
        {
            version = await client.DownloadStringTaskAsync("http://127.0.0.1:9333/json/version");
        }
        var socketUrl = (string)((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(version))["webSocketDebuggerUrl"];

        using (var connection = new DevToolsConnection(new Uri(socketUrl)))
        {
            await connection.ConnectAsync();
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => connection.SendCommandAsync("No.suchMethod", null));
            // -32601 is the JSON-RPC code for an unknown method; the exception message carries it.
            Assert.Contains("-32601", error.Message);
        }
    }

}

public class GeminiAutomationGuardTests
{
    [Fact]
    public async Task Empty_batches_and_blank_master_prompts_are_refused_and_recover_without_a_page_gives_nothing()
    {
        // Never launched, so every call here runs without a browser page.
        using (var automation = new GeminiBrowserAutomation())
        {
            var batch = await Assert.ThrowsAsync<InvalidOperationException>(() => automation.RunPromptBatchAsync(new List<string>(), new List<ReferenceImage>()));
            var master = await Assert.ThrowsAsync<InvalidOperationException>(() => automation.RunMasterPromptAsync("  ", new List<ReferenceImage>(), 5));

            Assert.Equal("Prompt batch is empty.", batch.Message);
            Assert.Equal("Master prompt is empty.", master.Message);
            // With no page, recovery returns an empty list instead of throwing.
            Assert.Empty(await automation.RecoverGeneratedImagesFromActivePageAsync(5));
        }
    }

    [Fact]
    public async Task A_command_still_waiting_when_the_peer_sends_a_close_frame_fails_instead_of_hanging()
    {
        // A WebSocket peer that answers the handshake, reads one command and sends a close frame.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when the
        // connection is built.
        listener.Start();
        var peer = Task.Run(async () =>
        {
            using (var client = await listener.AcceptTcpClientAsync())
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                string line, key = null;
                // Reads header lines up to the blank line that ends them; the 18 characters
                // skipped are "Sec-WebSocket-Key:".
                while ((line = reader.ReadLine()) != string.Empty)
                {
                    key = line.StartsWith("Sec-WebSocket-Key:") ? line.Substring(18).Trim() : key;
                }
                // The WebSocket handshake answers with the base64 SHA-1 of the client's key
                // followed by that fixed GUID.
                var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                await stream.WriteAsync(reply, 0, reply.Length);
                // One read, enough to take in the single command frame before the close is sent.
                await stream.ReadAsync(new byte[4096], 0, 4096);
                // 0x88 is a final frame with the close opcode, and 0x00 is an unmasked empty
                // payload.
                await stream.WriteAsync(new byte[] { 0x88, 0x00 }, 0, 2);
                // Keeps the TCP connection open for a second, so the command has to fail because
                // of the close frame, not because the socket dropped.
                await Task.Delay(1000);
            }
        });

        using (var connection = new DevToolsConnection(new Uri("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/")))
        {
            await connection.ConnectAsync();
            var waiting = connection.SendCommandAsync("Runtime.evaluate", null);

            // If the command hung, WhenAny would return the 5-second delay and the assertion would
            // fail instead of the test hanging.
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(5000)));
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => waiting);
            Assert.Equal("Chrome 调试连接已关闭。", error.Message);
        }
        // Awaiting the peer surfaces any exception thrown on its side.
        await peer;
        listener.Stop();
    }
}
