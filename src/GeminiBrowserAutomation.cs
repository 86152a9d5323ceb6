/*
 * Drives a Chromium-based browser through its remote debugging protocol so prompts can be run in a
 * Gemini tab and the images it generates come back as base64 data URLs. LaunchChromeAsync starts
 * the browser with a dedicated profile and debugging port unless a Gemini tab is already
 * reachable. ConnectAsync picks the best-scoring Gemini tab from the debugger's target list and
 * opens a DevTools socket to it. Each Run method opens a fresh chat, has GeminiScriptBuilder turn
 * a payload dictionary into a page script, evaluates it and parses the JSON string the page
 * returns; every image entry then passes through BuildGeneratedRecordAsync. The connection and
 * both URL fields are shared state that ResetConnection clears together, and nothing guards them
 * against concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using WelveLia;

/// <summary>
/// Holds at most one DevTools connection at a time. Dispose closes that socket, but the browser
/// process keeps running because Process.Start's result is never kept.
/// </summary>
internal sealed class GeminiBrowserAutomation : IDisposable
{
    private readonly string _chromePath;
    private readonly string _profilePath;
    /// <summary>
    /// The same port is used in the launch arguments, the version probe and the target-list query,
    /// so a browser started elsewhere on another port is never found.
    /// </summary>
    private readonly int _port;
    /// <summary>
    /// Null until ConnectAsync runs. It is replaced when the chosen tab's socket URL changes, and
    /// ResetConnection disposes it and sets it back to null.
    /// </summary>
    private DevToolsConnection _connection;
    /// <summary>
    /// Socket URL of the tab currently connected. ConnectAsync compares it case-insensitively with
    /// the newly found target to decide whether the open socket can be reused.
    /// </summary>
    private string _geminiSocketUrl;
    /// <summary>
    /// Page URL handed back by ConnectAsync. NavigateToGeminiHomeAsync overwrites it with the home
    /// URL without reading the page, and a non-blank value is one of the conditions for
    /// ConnectAsync's fast path.
    /// </summary>
    private string _connectedTargetUrl;

    /// <summary>
    /// FindChromePath throws FileNotFoundException when no known browser executable exists, so
    /// construction fails on such a machine.
    /// </summary>
    public GeminiBrowserAutomation()
    {
        _chromePath = FindChromePath();
        _profilePath = DralaTor.AppPaths.ChromeProfileDir;
        _port = 9333;
    }

    /// <summary>
    /// The probe and target lookup share one try block, and any exception from either is swallowed
    /// and treated as "no usable browser". The method returns without launching only when a Gemini
    /// tab with a debugger socket is already listed.
    /// </summary>
    public async Task LaunchChromeAsync()
    {
        // The profile folder is created first so the browser can use it as its user-data
        // directory. A persistent directory keeps the browser's login state between runs.
        Directory.CreateDirectory(_profilePath);

        GeminiTarget target = null;
        try
        {
            var ready = await IsDebuggerEndpointReadyAsync();
            if (ready)
            {
                target = await FindGeminiTargetAsync();
            }
        }
        catch
        {
        }

        if (target != null)
        {
            return;
        }

        // The arguments that may contain spaces or quotes go through Quote, so a profile path such
        // as one under a user folder with spaces stays a single argument.
        var arguments = string.Join(" ", new[]
        {
            Quote("--user-data-dir=" + _profilePath),
            "--no-first-run",
            "--new-window",
            Quote("--remote-debugging-port=" + _port),
            Quote("https://gemini.google.com/app")
        });

        var startInfo = new ProcessStartInfo();
        startInfo.FileName = _chromePath;
        startInfo.Arguments = arguments;
        // Shell execute starts the browser as an independent process. The working directory is set
        // to the executable's folder.
        startInfo.UseShellExecute = true;
        startInfo.WorkingDirectory = Path.GetDirectoryName(_chromePath);
        Process.Start(startInfo);

        // The fixed wait does not confirm that the debugging port is up. Callers that then connect
        // still go through EnsureDebuggerEndpointAsync, which polls the port.
        await Task.Delay(2500);
    }

    /// <summary>
    /// Fast path: with a live socket and a known page URL it returns at once, with no target
    /// lookup. Otherwise it makes sure the endpoint answers (which may launch the browser), finds
    /// the best Gemini tab and throws if none exists.
    /// </summary>
    public async Task<string> ConnectAsync()
    {
        if (_connection != null && _connection.IsConnected && !string.IsNullOrWhiteSpace(_connectedTargetUrl))
        {
            return _connectedTargetUrl;
        }

        await EnsureDebuggerEndpointAsync();
        var target = await FindGeminiTargetAsync();
        if (target == null)
        {
            throw new InvalidOperationException("没有找到 Gemini 标签页。请先点击“登录/打开 Gemini”，并在新浏览器中完成登录。");
        }

        // A new socket is opened only when none is live or the best tab's socket URL differs from
        // the connected one. The old socket is disposed first so two are never open together.
        if (_connection == null || !_connection.IsConnected || !string.Equals(_geminiSocketUrl, target.WebSocketDebuggerUrl, StringComparison.OrdinalIgnoreCase))
        {
            if (_connection != null)
            {
                _connection.Dispose();
            }

            _connection = new DevToolsConnection(new Uri(target.WebSocketDebuggerUrl));
            await _connection.ConnectAsync();
            _geminiSocketUrl = target.WebSocketDebuggerUrl;
            _connectedTargetUrl = target.Url;
            // The Runtime and Page domains are enabled right after connecting, before any
            // Runtime.evaluate or Page.navigate is sent on this socket.
            await _connection.SendCommandAsync("Runtime.enable", null);
            await _connection.SendCommandAsync("Page.enable", null);
        }
        // Runs on the reuse path as well, so the returned URL matches the tab's current entry in
        // the target list.
        _connectedTargetUrl = target.Url;

        return _connectedTargetUrl;
    }

    /// <summary>
    /// Default overload: starts a new chat, attaches references and leaves the target size unset,
    /// which becomes 410 by 230 in the full overload.
    /// </summary>
    public async Task<GeneratedImageRecord> RunPromptAsync(string promptText, List<ReferenceImage> referenceImages)
    {
        return await RunPromptAsync(promptText, referenceImages, null, null, true, true);
    }

    public async Task<GeneratedImageRecord> RunPromptAsync(string promptText, List<ReferenceImage> referenceImages, bool startNewChat, bool attachReferences)
    {
        return await RunPromptAsync(promptText, referenceImages, null, null, startNewChat, attachReferences);
    }

    /// <summary>
    /// Makes at most two attempts. Only a first-attempt failure whose message
    /// IsRetryableConnectionError accepts is retried, after ResetConnection forces a full
    /// reconnect. Every other exception is rethrown with `throw;`, which keeps its original stack
    /// trace.
    /// </summary>
    public async Task<GeneratedImageRecord> RunPromptAsync(string promptText, List<ReferenceImage> referenceImages, int? targetWidth, int? targetHeight, bool startNewChat, bool attachReferences)
    {
        Exception lastError = null;

        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                if (_connection == null || !_connection.IsConnected)
                {
                    await ConnectAsync();
                }

                if (startNewChat)
                {
                    await NavigateToGeminiHomeAsync();
                }

                // Short settle delay after optional navigation, before the script runs.
                await Task.Delay(800);

                var payload = new Dictionary<string, object>();
                payload["promptText"] = promptText;
                payload["startNewChat"] = startNewChat;
                payload["attachReferences"] = attachReferences;
                // Each dimension defaults separately. For example, targetWidth 1024 with
                // targetHeight null sends 1024 by 230.
                payload["targetWidth"] = targetWidth.HasValue ? targetWidth.Value : 410;
                payload["targetHeight"] = targetHeight.HasValue ? targetHeight.Value : 230;
                // referenceImages must not be null because Select throws on a null source. That
                // error's message contains none of the retry keywords, so it is rethrown at once.
                payload["referenceImages"] = referenceImages.Select(item => new Dictionary<string, object>
                {
                    { "name", item.Name },
                    { "type", item.MimeType },
                    { "dataUrl", item.DataUrl }
                }).ToList();

                var evaluateParams = new Dictionary<string, object>();
                // awaitPromise makes Runtime.evaluate wait for the script's promise to settle.
                // returnByValue returns its value inline so EvaluatePayloadAsync can read it, and
                // userGesture has the evaluation treated as initiated by the user.
                evaluateParams["expression"] = GeminiScriptBuilder.BuildRunPromptExpression(payload);
                evaluateParams["awaitPromise"] = true;
                evaluateParams["returnByValue"] = true;
                evaluateParams["userGesture"] = true;

                var result = await EvaluatePayloadAsync(evaluateParams);
                // A script-level "error" key becomes an exception. Diagnostics, when present, are
                // appended on a new line after the error text.
                if (result.ContainsKey("error"))
                {
                    var error = Convert.ToString(result["error"]);
                    var diagnostics = JsonNavigator.TryGetDiagnostics(result);
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(diagnostics)
                        ? "Gemini 自动化失败：" + error
                        : "Gemini 自动化失败：" + error + Environment.NewLine + diagnostics);
                }

                // The success path expects the result's "image" dictionary, which
                // BuildGeneratedRecordAsync downloads or decodes into the record.
                var image = JsonNavigator.GetDictionary(result, "image");
                return await BuildGeneratedRecordAsync(image);
            }
            catch (Exception ex)
            {
                lastError = ex;
                // Retrying depends only on the attempt index and the message text. A second
                // failure always rethrows from the catch block.
                var retry = attempt == 0 && IsRetryableConnectionError(ex);
                if (retry)
                {
                    ResetConnection();
                }
                else
                {
                    throw;
                }
            }

            // The 1.2 second pause runs only between a retryable first failure and the second
            // attempt.
            if (attempt == 0 && lastError != null && IsRetryableConnectionError(lastError))
            {
                await Task.Delay(1200);
            }
        }

        // Reached only if the loop finishes without returning or throwing. The fallback message
        // covers a null lastError.
        throw lastError ?? new InvalidOperationException("Gemini 自动化失败。");
    }

    /// <summary>
    /// Sends every prompt to the page in one evaluation under "prompts" and does not retry. The
    /// list of records it returns is at least as long as the prompt list, and it throws only for an
    /// empty prompt list or a script-level error.
    /// </summary>
    public async Task<List<GeneratedImageRecord>> RunPromptBatchAsync(List<string> promptTexts, List<ReferenceImage> referenceImages)
    {
        if (promptTexts == null || promptTexts.Count == 0)
        {
            throw new InvalidOperationException("Prompt batch is empty.");
        }

        if (_connection == null || !_connection.IsConnected)
        {
            await ConnectAsync();
        }

        await NavigateToGeminiHomeAsync();
        await Task.Delay(800);

        var payload = new Dictionary<string, object>();
        payload["prompts"] = promptTexts;
        payload["referenceImages"] = referenceImages.Select(item => new Dictionary<string, object>
        {
            { "name", item.Name },
            { "type", item.MimeType },
            { "dataUrl", item.DataUrl }
        }).ToList();

        var evaluateParams = new Dictionary<string, object>();
        evaluateParams["expression"] = GeminiScriptBuilder.BuildRunPromptExpression(payload);
        evaluateParams["awaitPromise"] = true;
        evaluateParams["returnByValue"] = true;
        evaluateParams["userGesture"] = true;

        var result = await EvaluatePayloadAsync(evaluateParams);
        if (result.ContainsKey("error"))
        {
            var error = Convert.ToString(result["error"]);
            var diagnostics = JsonNavigator.TryGetDiagnostics(result);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(diagnostics)
                ? "Gemini 自动化失败：" + error
                : "Gemini 自动化失败：" + error + Environment.NewLine + diagnostics);
        }

        var records = new List<GeneratedImageRecord>();
        var resultsValue = result.ContainsKey("results") ? result["results"] : null;
        // A missing "results" key gives an empty list, so every prompt is then padded as a missing
        // result below.
        var items = ToObjectList(resultsValue);
        foreach (var item in items)
        {
            // An entry that is not a dictionary still adds one error record, so each record keeps
            // the same index as the result entry it came from.
            var payloadItem = item as Dictionary<string, object>;
            if (payloadItem == null)
            {
                records.Add(new GeneratedImageRecord { Status = "error", Error = "Batch item could not be parsed." });
                continue;
            }

            var statusValue = payloadItem.ContainsKey("status") ? payloadItem["status"] : string.Empty;
            var status = Convert.ToString(statusValue);
            // A success needs both status "done" (case-insensitive) and an "image" key. Any other
            // status becomes an error record, with a default message when no "error" key is
            // present.
            if (string.Equals(status, "done", StringComparison.OrdinalIgnoreCase) && payloadItem.ContainsKey("image"))
            {
                records.Add(await BuildGeneratedRecordAsync(JsonNavigator.GetDictionary(payloadItem, "image")));
            }
            else
            {
                var errorValue = payloadItem.ContainsKey("error") ? payloadItem["error"] : "Unknown batch generation error.";
                var error = Convert.ToString(errorValue);
                var diagnostics = JsonNavigator.TryGetDiagnostics(payloadItem);
                records.Add(new GeneratedImageRecord
                {
                    Status = "error",
                    Error = string.IsNullOrWhiteSpace(diagnostics) ? error : error + Environment.NewLine + diagnostics
                });
            }
        }

        // Pads short results. For example, with 3 prompts and 1 result entry, 2 "Missing batch
        // result." records are appended. Extra entries beyond the prompt count are kept, not
        // trimmed.
        while (records.Count < promptTexts.Count)
        {
            records.Add(new GeneratedImageRecord { Status = "error", Error = "Missing batch result." });
        }

        return records;
    }

    /// <summary>
    /// Runs one master prompt that is expected to yield several images. expectedImages is only
    /// passed to the script. Entries that are not dictionaries are skipped with no padding, so the
    /// count can differ from expectedImages, and a failed image download throws and discards the
    /// records already built.
    /// </summary>
    public async Task<List<GeneratedImageRecord>> RunMasterPromptAsync(string masterPromptText, List<ReferenceImage> referenceImages, int expectedImages)
    {
        if (string.IsNullOrWhiteSpace(masterPromptText))
        {
            throw new InvalidOperationException("Master prompt is empty.");
        }

        if (_connection == null || !_connection.IsConnected)
        {
            await ConnectAsync();
        }

        await NavigateToGeminiHomeAsync();
        // Uses a shorter settle delay (500 ms) than the single-prompt and batch paths (800 ms).
        await Task.Delay(500);

        var payload = new Dictionary<string, object>();
        payload["masterPromptText"] = masterPromptText;
        payload["expectedImages"] = expectedImages;
        payload["referenceImages"] = referenceImages.Select(item => new Dictionary<string, object>
        {
            { "name", item.Name },
            { "type", item.MimeType },
            { "dataUrl", item.DataUrl }
        }).ToList();

        var evaluateParams = new Dictionary<string, object>();
        evaluateParams["expression"] = GeminiScriptBuilder.BuildRunPromptExpression(payload);
        evaluateParams["awaitPromise"] = true;
        evaluateParams["returnByValue"] = true;
        evaluateParams["userGesture"] = true;

        var result = await EvaluatePayloadAsync(evaluateParams);
        if (result.ContainsKey("error"))
        {
            var error = Convert.ToString(result["error"]);
            var diagnostics = JsonNavigator.TryGetDiagnostics(result);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(diagnostics)
                ? "Gemini 自动化失败：" + error
                : "Gemini 自动化失败：" + error + Environment.NewLine + diagnostics);
        }

        var records = new List<GeneratedImageRecord>();
        var imagesValue = result.ContainsKey("images") ? result["images"] : null;
        var images = ToObjectList(imagesValue);
        foreach (var item in images)
        {
            var payloadItem = item as Dictionary<string, object>;
            if (payloadItem == null)
            {
                continue;
            }

            records.Add(await BuildGeneratedRecordAsync(payloadItem));
        }

        return records;
    }

    /// <summary>
    /// Same flow as RunMasterPromptAsync, plus a list of follow-up prompts sent to the same script.
    /// </summary>
    public async Task<List<GeneratedImageRecord>> RunCampaignAsync(string masterPromptText, List<string> continuationPrompts, List<ReferenceImage> referenceImages, int expectedImages)
    {
        if (string.IsNullOrWhiteSpace(masterPromptText))
        {
            throw new InvalidOperationException("Master prompt is empty.");
        }

        if (_connection == null || !_connection.IsConnected)
        {
            await ConnectAsync();
        }

        await NavigateToGeminiHomeAsync();
        await Task.Delay(500);

        var payload = new Dictionary<string, object>();
        payload["masterPromptText"] = masterPromptText;
        // A null follow-up list is sent as an empty one, so the script always receives an array.
        payload["followupPrompts"] = continuationPrompts ?? new List<string>();
        payload["expectedImages"] = expectedImages;
        payload["referenceImages"] = referenceImages.Select(item => new Dictionary<string, object>
        {
            { "name", item.Name },
            { "type", item.MimeType },
            { "dataUrl", item.DataUrl }
        }).ToList();

        var evaluateParams = new Dictionary<string, object>();
        evaluateParams["expression"] = GeminiScriptBuilder.BuildRunPromptExpression(payload);
        evaluateParams["awaitPromise"] = true;
        evaluateParams["returnByValue"] = true;
        evaluateParams["userGesture"] = true;

        var result = await EvaluatePayloadAsync(evaluateParams);
        if (result.ContainsKey("error"))
        {
            var error = Convert.ToString(result["error"]);
            var diagnostics = JsonNavigator.TryGetDiagnostics(result);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(diagnostics)
                ? "Gemini 自动化失败：" + error
                : "Gemini 自动化失败：" + error + Environment.NewLine + diagnostics);
        }

        var records = new List<GeneratedImageRecord>();
        var imagesValue = result.ContainsKey("images") ? result["images"] : null;
        var images = ToObjectList(imagesValue);
        foreach (var item in images)
        {
            var payloadItem = item as Dictionary<string, object>;
            if (payloadItem == null)
            {
                continue;
            }

            records.Add(await BuildGeneratedRecordAsync(payloadItem));
        }

        return records;
    }

    /// <summary>
    /// Rebuilds records from image URLs the current page has already fetched. It never connects or
    /// navigates and returns an empty list when no socket is live. Every failure is swallowed: an
    /// image that fails is skipped, and an outer failure returns whatever was collected.
    /// </summary>
    public async Task<List<GeneratedImageRecord>> RecoverGeneratedImagesFromActivePageAsync(int maxCount)
    {
        var records = new List<GeneratedImageRecord>();
        if (_connection == null || !_connection.IsConnected)
        {
            return records;
        }

        try
        {
            // The script reads Resource Timing entries, keeps URLs that match the image-download
            // host patterns, removes duplicates in first-seen order and keeps the last `limit`
            // entries. For example, 5 unique URLs with limit 3 slice from index 2 and give the
            // last three. Math.Max makes a maxCount of zero or less still return one.
            var evaluateParams = new Dictionary<string, object>
            {
                { "expression", "(function(){\nconst limit = " + Math.Max(1, maxCount) + ";\nconst raw = (performance.getEntriesByType('resource') || [])\n  .map(function(entry){ return entry && entry.name ? String(entry.name) : ''; })\n  .filter(function(url){\n    return /(?:lh3\\.googleusercontent\\.com|work\\.fife\\.usercontent\\.google\\.com)\\/(?:rd-)?gg-dl\\//i.test(url)\n      || /(?:lh3\\.googleusercontent\\.com|work\\.fife\\.usercontent\\.google\\.com).*?[?&]alr=yes/i.test(url);\n  });\nconst unique = [];\nfor (let index = 0; index < raw.length; index++) {\n  const url = raw[index];\n  if (url && unique.indexOf(url) < 0) {\n    unique.push(url);\n  }\n}\nconst picked = unique.slice(Math.max(0, unique.length - limit));\nreturn JSON.stringify(picked.map(function(url){\n  return { src: url, width: 1024, height: 576 };\n}));\n})()" },
                { "returnByValue", true },
                { "awaitPromise", true },
                { "userGesture", true }
            };

            // This evaluate result is read through a "result"/"result" path and returns a JSON
            // array string. An empty string or a non-array value ends with no records.
            var result = await _connection.SendCommandAsync("Runtime.evaluate", evaluateParams);
            var info = JsonNavigator.GetDictionary(result, "result", "result");
            var value = JsonNavigator.GetString(info, "value");
            if (string.IsNullOrWhiteSpace(value))
            {
                return records;
            }

            var serializer = new JavaScriptSerializer();
            var payload = serializer.DeserializeObject(value) as object[];
            if (payload == null)
            {
                return records;
            }

            foreach (var item in payload)
            {
                var image = item as Dictionary<string, object>;
                if (image == null)
                {
                    continue;
                }

                try
                {
                    var record = await BuildGeneratedRecordAsync(image);
                    // Only records with a decoded Image or a non-blank DataUrl are kept.
                    if (record != null && (record.Image != null || !string.IsNullOrWhiteSpace(record.DataUrl)))
                    {
                        records.Add(record);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return records;
    }

    /// <summary>
    /// Only the DevTools socket and cached URLs are released; the browser window stays open.
    /// </summary>
    public void Dispose()
    {
        ResetConnection();
    }

    /// <summary>
    /// Can be called repeatedly. Clearing both URLs as well as the socket makes the next
    /// ConnectAsync skip its fast path and search the targets again.
    /// </summary>
    private void ResetConnection()
    {
        if (_connection != null)
        {
            _connection.Dispose();
            _connection = null;
        }

        _geminiSocketUrl = null;
        _connectedTargetUrl = null;
    }

    /// <summary>
    /// Needs a live _connection, which every caller arranges first. A script exception reported as
    /// exceptionDetails, a blank value or a result that is not a JSON object each throws
    /// InvalidOperationException.
    /// </summary>
    private async Task<Dictionary<string, object>> EvaluatePayloadAsync(Dictionary<string, object> parameters)
    {
        var evaluated = await _connection.SendCommandAsync("Runtime.evaluate", parameters);
        var evalResult = JsonNavigator.GetDictionary(evaluated, "result");
        if (evalResult.ContainsKey("exceptionDetails"))
        {
            throw new InvalidOperationException("Gemini 页面执行失败：" + JsonNavigator.TryGetExceptionText(evalResult));
        }

        var data = JsonNavigator.GetDictionary(evalResult, "result");
        var value = JsonNavigator.GetString(data, "value");
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("无法读取 Gemini 返回结果。");
        }

        // The length limit is raised to the maximum because returned JSON can carry whole base64
        // images, far beyond the serializer's default limit.
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = Int32.MaxValue;
        var result = serializer.DeserializeObject(value) as Dictionary<string, object>;
        if (result == null)
        {
            throw new InvalidOperationException("Gemini 返回的数据无法解析。");
        }

        return result;
    }

    /// <summary>
    /// Navigation errors are swallowed. A fixed 2.2 second wait stands in place of a page-load
    /// event, and the cached URL is set to the home page whether or not navigation succeeded.
    /// </summary>
    private async Task NavigateToGeminiHomeAsync()
    {
        if (_connection == null || !_connection.IsConnected)
        {
            await ConnectAsync();
        }

        try
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("url", "https://gemini.google.com/app");
            await _connection.SendCommandAsync("Page.navigate", parameters);
        }
        catch
        {
        }

        await Task.Delay(2200);
        _connectedTargetUrl = "https://gemini.google.com/app";
    }

    /// <summary>
    /// Uses the same resource scan as the recovery method but returns at most the single most
    /// recently fetched matching URL. Any failure along the way returns null instead of throwing.
    /// </summary>
    private async Task<GeneratedImageRecord> TryCaptureGeneratedImageFromPageAsync()
    {
        if (_connection == null || !_connection.IsConnected)
        {
            return null;
        }

        try
        {
            var evaluateParams = new Dictionary<string, object>
            {
                { "expression", "(function(){\nfunction visible(el){\n  if (!(el instanceof Element)) return false;\n  const style = getComputedStyle(el);\n  if (style.display === 'none' || style.visibility === 'hidden' || style.opacity === '0') return false;\n  const rect = el.getBoundingClientRect();\n  return rect.width > 0 && rect.height > 0;\n}\nfunction label(el){\n  const values = [\n    el.getAttribute && el.getAttribute('aria-label'),\n    el.getAttribute && el.getAttribute('title'),\n    el.innerText,\n    el.textContent\n  ];\n  for (const item of values) {\n    const text = (item || '').trim();\n    if (text) return text;\n  }\n  return '';\n}\nconst resources = (performance.getEntriesByType('resource') || [])\n  .map(entry => entry && entry.name ? String(entry.name) : '')\n  .filter(url => /(?:lh3\\.googleusercontent\\.com|work\\.fife\\.usercontent\\.google\\.com)\\/(?:rd-)?gg-dl\\//i.test(url)\n    || /(?:lh3\\.googleusercontent\\.com|work\\.fife\\.usercontent\\.google\\.com).*?[?&]alr=yes/i.test(url));\nif (!resources.length) {\n  return '';\n}\n\nconst latest = resources[resources.length - 1];\nreturn JSON.stringify({\n  src: latest,\n  width: 1024,\n  height: 576\n});\n})()" },
                { "returnByValue", true },
                { "awaitPromise", true },
                { "userGesture", true }
            };

            var result = await _connection.SendCommandAsync("Runtime.evaluate", evaluateParams);
            var info = JsonNavigator.GetDictionary(result, "result", "result");
            var value = JsonNavigator.GetString(info, "value");
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var serializer = new JavaScriptSerializer();
            var imagePayload = serializer.DeserializeObject(value) as Dictionary<string, object>;
            if (imagePayload == null || imagePayload.Count == 0)
            {
                return null;
            }

            var source = JsonNavigator.GetString(imagePayload, "src");
            if (string.IsNullOrWhiteSpace(source))
            {
                return null;
            }

            var payload = new Dictionary<string, object>();
            payload.Add("src", source);
            // Keeps the script's width and height when present and otherwise uses 1024 by 576.
            payload.Add("width", imagePayload.ContainsKey("width") ? imagePayload["width"] : 1024);
            payload.Add("height", imagePayload.ContainsKey("height") ? imagePayload["height"] : 576);
            return await BuildGeneratedRecordAsync(payload);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A "data:" source is used as it is, and any other non-blank source is downloaded and
    /// converted first. A missing or blank "src" throws before GeneratedImageRecord.FromDataUrl is
    /// reached.
    /// </summary>
    private async Task<GeneratedImageRecord> BuildGeneratedRecordAsync(Dictionary<string, object> image)
    {
        var source = JsonNavigator.GetString(image, "src");
        if (!string.IsNullOrWhiteSpace(source) && !source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            source = await DownloadImageUrlAsDataUrlAsync(source);
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            throw new InvalidOperationException("Gemini 已生成图片，但没有返回可读取的图片数据。");
        }

        return GeneratedImageRecord.FromDataUrl(source);
    }

    /// <summary>
    /// The blocking HttpWebRequest runs inside Task.Run so the caller's thread is not held during
    /// the download. A non-success HTTP status makes GetResponse throw WebException, which reaches
    /// the caller.
    /// </summary>
    private async Task<string> DownloadImageUrlAsDataUrlAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("Gemini 返回的图片地址为空。");
        }

        return await Task.Run(() =>
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(url);
            httpRequest.Method = "GET";
            httpRequest.UserAgent = "Mozilla/5.0";
            // Sends the Gemini site as Referer and a browser-like Accept header with the request.
            httpRequest.Referer = "https://gemini.google.com/";
            httpRequest.Accept = "image/avif,image/webp,image/apng,image/*,*/*;q=0.8";
            httpRequest.AllowAutoRedirect = true;
            httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (var response = (HttpWebResponse)httpRequest.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Gemini 返回的图片地址没有可读取的数据流。");
                }

                stream.CopyTo(memory);
                var bytes = memory.ToArray();
                // The MIME type comes only from the URL path's extension, because AbsolutePath
                // leaves out the query string. ".jpg" or ".jpeg" give image/jpeg, ".webp" gives
                // image/webp, and anything else, including a path with no extension, is labelled
                // image/png.
                var extension = Path.GetExtension(new Uri(url).AbsolutePath);
                var mimeType = "image/png";
                if (string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    mimeType = "image/jpeg";
                }
                else if (string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase))
                {
                    mimeType = "image/webp";
                }

                return "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);
            }
        });
    }

    /// <summary>
    /// Captures a page rectangle as a PNG data URL. Coordinates are parsed with the invariant
    /// culture; a missing x or y becomes 0, and a missing, zero or negative width or height throws
    /// before any screenshot request is sent.
    /// </summary>
    private async Task<string> CaptureClipAsDataUrlAsync(Dictionary<string, object> clip)
    {
        if (_connection == null || !_connection.IsConnected)
        {
            await ConnectAsync();
        }

        var x = clip.ContainsKey("x") ? Convert.ToDouble(clip["x"], CultureInfo.InvariantCulture) : 0;
        var y = clip.ContainsKey("y") ? Convert.ToDouble(clip["y"], CultureInfo.InvariantCulture) : 0;
        var width = clip.ContainsKey("width") ? Convert.ToDouble(clip["width"], CultureInfo.InvariantCulture) : 0;
        var height = clip.ContainsKey("height") ? Convert.ToDouble(clip["height"], CultureInfo.InvariantCulture) : 0;
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("Gemini 图片区域截图失败：截图区域无效。");
        }

        // captureBeyondViewport allows a rectangle outside the visible area, and scale 1 keeps CSS
        // pixels one to one with the output image.
        var parameters = new Dictionary<string, object>
        {
            { "format", "png" },
            { "fromSurface", true },
            { "captureBeyondViewport", true },
            { "clip", new Dictionary<string, object>
                {
                    { "x", x },
                    { "y", y },
                    { "width", width },
                    { "height", height },
                    { "scale", 1 }
                }
            }
        };

        var result = await _connection.SendCommandAsync("Page.captureScreenshot", parameters);
        var info = JsonNavigator.GetDictionary(result, "result");
        var data = JsonNavigator.GetString(info, "data");
        if (string.IsNullOrWhiteSpace(data))
        {
            throw new InvalidOperationException("Gemini 图片区域截图失败。");
        }

        return "data:image/png;base64," + data;
    }

    /// <summary>
    /// JavaScriptSerializer gives arrays as object[], which is copied directly. Any other
    /// IEnumerable is enumerated, so a plain string value yields its characters; null yields an
    /// empty list.
    /// </summary>
    private static List<object> ToObjectList(object value)
    {
        var list = new List<object>();
        if (value == null)
        {
            return list;
        }

        if (value is object[])
        {
            list.AddRange((object[])value);
            return list;
        }

        var enumerable = value as IEnumerable;
        if (enumerable != null)
        {
            foreach (var item in enumerable)
            {
                list.Add(item);
            }
        }

        return list;
    }

    /// <summary>
    /// Polls up to 6 times, 1.5 seconds apart, about 9 seconds plus any launch time. The browser is
    /// launched only when the first probe throws; a later failure just waits, and exhausting all
    /// attempts throws.
    /// </summary>
    private async Task EnsureDebuggerEndpointAsync()
    {
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var launch = false;
            try
            {
                if (await IsDebuggerEndpointReadyAsync())
                {
                    return;
                }
            }
            catch
            {
                if (attempt == 0)
                {
                    launch = true;
                }
            }

            if (launch)
            {
                await LaunchChromeAsync();
            }

            await Task.Delay(1500);
        }

        throw new InvalidOperationException("无法连接到 Chrome 调试端口。请关闭旧的 Gemini 专用窗口后，再重新点击“登录/打开 Gemini”。");
    }

    /// <summary>
    /// Returns true when the version request succeeds. It never returns false, because a failure
    /// surfaces as the exception WebClient throws.
    /// </summary>
    private async Task<bool> IsDebuggerEndpointReadyAsync()
    {
        using (var client = new WebClient())
        {
            await client.DownloadStringTaskAsync(string.Format("http://127.0.0.1:{0}/json/version", _port));
            return true;
        }
    }

    /// <summary>
    /// Keeps tabs whose URL starts with the Gemini host (case-insensitive) and has a debugger
    /// socket URL, then takes the highest Score. OrderByDescending is stable, so ties keep the
    /// debugger's list order, and no match returns null.
    /// </summary>
    private async Task<GeminiTarget> FindGeminiTargetAsync()
    {
        using (var client = new WebClient())
        {
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            var json = await client.DownloadStringTaskAsync(string.Format("http://127.0.0.1:{0}/json/list", _port));
            var items = serializer.DeserializeObject(json) as object[];
            if (items == null)
            {
                return null;
            }

            var targets = new List<GeminiTarget>();
            foreach (Dictionary<string, object> item in items)
            {
                var url = item.ContainsKey("url") ? Convert.ToString(item["url"]) : string.Empty;
                if (!url.StartsWith("https://gemini.google.com", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                targets.Add(new GeminiTarget
                {
                    Url = url,
                    Title = item.ContainsKey("title") ? Convert.ToString(item["title"]) : string.Empty,
                    WebSocketDebuggerUrl = item.ContainsKey("webSocketDebuggerUrl") ? Convert.ToString(item["webSocketDebuggerUrl"]) : string.Empty
                });
            }

            return targets.Where(item => !string.IsNullOrWhiteSpace(item.WebSocketDebuggerUrl)).OrderByDescending(item => item.Score).FirstOrDefault();
        }
    }

    private sealed class GeminiTarget
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public string WebSocketDebuggerUrl { get; set; }
        /// <summary>
        /// Adds 100 when the URL contains "/app" and 20 when the title contains "Gemini". For
        /// example, an app page titled Gemini scores 120, which beats another Gemini page titled
        /// Gemini at 20.
        /// </summary>
        public int Score
        {
            get
            {
                var score = 0;
                if ((Url ?? string.Empty).IndexOf("/app", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 100;
                }
                if ((Title ?? string.Empty).IndexOf("Gemini", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }
                return score;
            }
        }
    }

    /// <summary>
    /// Checks the candidates in a fixed order and returns the first path that exists. Chrome is
    /// preferred over Edge, and the final entry is a Linux path.
    /// </summary>
    private static string FindChromePath()
    {
        var candidates = new[]
        {
            @"C:\Program Files\Google\Chrome\Application\chrome.exe",
            @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
            @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
            "/usr/bin/chromium"
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new FileNotFoundException("未找到 Chrome 或 Edge 浏览器。");
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any inner quote. For example, a"b
    /// becomes "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Classifies by lower-cased message text only: "websocket", "connection", "closed" or a
    /// localized remote-party phrase. For example, "The WebSocket is closed" matches, while a
    /// script error message usually does not.
    /// </summary>
    private static bool IsRetryableConnectionError(Exception ex)
    {
        var message = ex.Message ?? string.Empty;
        var lower = message.ToLowerInvariant();
        return lower.Contains("websocket") ||
               lower.Contains("远程方") ||
               lower.Contains("connection") ||
               lower.Contains("closed");
    }
}
