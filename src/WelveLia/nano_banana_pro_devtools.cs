/*
 * Sends numbered JSON commands over a WebSocket and pairs each reply with its caller by id, and
 * reads fields out of the parsed reply dictionaries. ConnectAsync must run first: it opens the
 * socket and starts a background receive loop. SendCommandAsync registers a pending completion
 * under a fresh id and sends the message. The receive loop completes that pending entry when a
 * reply with the same id arrives, or fails every waiting request when the connection ends.
 * JsonNavigator walks the nested dictionaries the serializer produces, either throwing or falling
 * back to defaults when keys are missing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WelveLia
{
    internal sealed class DevToolsConnection : IDisposable
    {
        private readonly Uri _webSocketUri;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Waiting requests keyed by id; the sending callers and the background receive loop touch
        /// it from different threads, hence the concurrent map.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> _pending =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// Only changed through Interlocked.Increment, so ids are unique across concurrent senders
        /// and the first one is 1.
        /// </summary>
        private int _nextId;

        public DevToolsConnection(Uri webSocketUri)
        {
            _webSocketUri = webSocketUri;
        }

        public bool IsConnected
        {
            get { return _socket.State == WebSocketState.Open; }
        }

        /// <summary>
        /// The receive loop starts only after the connect succeeds. Its task is discarded, so the
        /// loop must handle its own failures, which it does by failing the pending requests.
        /// </summary>
        public async Task ConnectAsync()
        {
            await _socket.ConnectAsync(_webSocketUri, _cts.Token);
            _ = Task.Run(ReceiveLoopAsync);
        }

        /// <summary>
        /// Resolves to the whole reply dictionary, including its "id" and "result" keys, once the
        /// receive loop sees the matching id. It throws if the reply carries an "error" key or the
        /// connection fails.
        /// </summary>
        public async Task<Dictionary<string, object>> SendCommandAsync(string method, Dictionary<string, object> parameters)
        {
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            var id = Interlocked.Increment(ref _nextId);
            var message = new Dictionary<string, object>();
            message["id"] = id;
            message["method"] = method;
            if (parameters != null)
            {
                message["params"] = parameters;
            }

            var json = serializer.Serialize(message);
            var payload = new ArraySegment<byte>(Encoding.UTF8.GetBytes(json));
            var tcs = new TaskCompletionSource<Dictionary<string, object>>();
            // Registered before sending so that a fast reply cannot arrive before its entry
            // exists, which would make the loop drop it.
            _pending[id] = tcs;

            await _socket.SendAsync(payload, WebSocketMessageType.Text, true, _cts.Token);
            return await tcs.Task;
        }

        private async Task ReceiveLoopAsync()
        {
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            // Messages longer than this 1 MiB buffer come in several reads, and each read is
            // appended to the memory stream until EndOfMessage.
            var buffer = new ArraySegment<byte>(new byte[1024 * 1024]);

            try
            {
                while (!_cts.IsCancellationRequested && _socket.State == WebSocketState.Open)
                {
                    using (var ms = new MemoryStream())
                    {
                        while (true)
                        {
                            WebSocketReceiveResult result = await _socket.ReceiveAsync(buffer, _cts.Token);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                throw new InvalidOperationException("Chrome 调试连接已关闭。");
                            }

                            ms.Write(buffer.Array, buffer.Offset, result.Count);
                            if (result.EndOfMessage)
                            {
                                break;
                            }
                        }

                        var text = Encoding.UTF8.GetString(ms.ToArray());
                        var dict = serializer.DeserializeObject(text) as Dictionary<string, object>;
                        // Messages without an id, such as unsolicited events, are skipped.
                        if (dict == null || !dict.ContainsKey("id"))
                        {
                            continue;
                        }

                        // The serializer may give the id back as different numeric types, so it is
                        // converted rather than cast.
                        var id = Convert.ToInt32(dict["id"]);
                        TaskCompletionSource<Dictionary<string, object>> tcs;
                        // TryRemove completes each request at most once. A reply whose id has no
                        // entry is ignored.
                        if (_pending.TryRemove(id, out tcs))
                        {
                            if (dict.ContainsKey("error"))
                            {
                                // The error object is serialized back to JSON text and used as the
                                // exception message.
                                tcs.SetException(new InvalidOperationException(serializer.Serialize(dict["error"])));
                            }
                            else
                            {
                                tcs.SetResult(dict);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any receive or parse failure, or a close frame, ends the loop. Every request still
                // waiting is failed with that same exception, so no caller waits forever.
                foreach (var item in _pending.ToArray())
                {
                    TaskCompletionSource<Dictionary<string, object>> tcs;
                    if (_pending.TryRemove(item.Key, out tcs))
                    {
                        tcs.SetException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Cancelling first makes a blocked ReceiveAsync in the loop stop. The close handshake is
        /// waited on for at most 1000 ms before the socket is disposed.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            if (_socket.State == WebSocketState.Open)
            {
                _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "close", CancellationToken.None).Wait(1000);
            }
            _socket.Dispose();
            _cts.Dispose();
        }
    }

    internal static class JsonNavigator
    {
        /// <summary>
        /// Follows keys in order, so ("result", "value") returns source["result"]["value"]. It
        /// throws if a key is missing, if a step is not a dictionary, or if the final value is not
        /// a dictionary. With no keys it returns source itself.
        /// </summary>
        public static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, params string[] keys)
        {
            object current = source;
            for (var i = 0; i < keys.Length; i++)
            {
                var dict = current as Dictionary<string, object>;
                if (dict == null || !dict.ContainsKey(keys[i]))
                {
                    throw new InvalidOperationException("无法读取 Gemini 返回结果。");
                }
                current = dict[keys[i]];
            }

            var result = current as Dictionary<string, object>;
            if (result == null)
            {
                throw new InvalidOperationException("Gemini 返回的数据结构不符合预期。");
            }
            return result;
        }

        public static string GetString(Dictionary<string, object> source, string key)
        {
            // A missing key and a null value both give an empty string, because Convert.ToString
            // of a null object returns empty.
            return source.ContainsKey(key) ? Convert.ToString(source[key]) : string.Empty;
        }

        public static double GetDouble(Dictionary<string, object> source, string key)
        {
            if (!source.ContainsKey(key) || source[key] == null)
            {
                return 0;
            }
            // Invariant culture makes a string such as "1.5" parse the same way under any locale.
            // A missing key or null value gives 0.
            return Convert.ToDouble(source[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prefers exceptionDetails.text, then exceptionDetails.exception.description. A missing
        /// exceptionDetails throws inside GetDictionary, and that error is swallowed so the fixed
        /// fallback text is returned.
        /// </summary>
        public static string TryGetExceptionText(Dictionary<string, object> source)
        {
            try
            {
                var dict = GetDictionary(source, "exceptionDetails");
                var text = GetString(dict, "text");
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
                if (dict.ContainsKey("exception"))
                {
                    var nested = dict["exception"] as Dictionary<string, object>;
                    if (nested != null)
                    {
                        var description = GetString(nested, "description");
                        if (!string.IsNullOrWhiteSpace(description))
                        {
                            return description;
                        }
                    }
                }
            }
            catch
            {
            }
            return "未知脚本异常。";
        }

        /// <summary>
        /// Builds a three-line summary from the "diagnostics" dictionary. It returns an empty
        /// string when that entry is absent or not a dictionary, or when any conversion throws.
        /// </summary>
        public static string TryGetDiagnostics(Dictionary<string, object> source)
        {
            try
            {
                var diagnostics = source.ContainsKey("diagnostics") ? source["diagnostics"] as Dictionary<string, object> : null;
                if (diagnostics == null)
                {
                    return string.Empty;
                }

                var url = GetString(diagnostics, "url");
                var title = GetString(diagnostics, "title");
                var composer = diagnostics.ContainsKey("composerFound") ? Convert.ToBoolean(diagnostics["composerFound"]) : false;
                var fileInputs = diagnostics.ContainsKey("fileInputCount") ? Convert.ToString(diagnostics["fileInputCount"]) : "0";
                var buttons = string.Empty;
                if (diagnostics.ContainsKey("visibleButtons"))
                {
                    var list = diagnostics["visibleButtons"] as object[];
                    if (list != null)
                    {
                        // Blank entries are dropped before Take, so ten buttons with two blanks
                        // still give eight names.
                        buttons = string.Join(" | ", list.Select(Convert.ToString).Where(item => !string.IsNullOrWhiteSpace(item)).Take(8));
                    }
                }

                // Placeholder {2} is the newline and appears twice, splitting the summary into
                // three lines.
                return string.Format(
                    "页面信息：{0} | {1}{2}输入框可见：{3}，上传入口数量：{4}{2}可见按钮：{5}",
                    title,
                    url,
                    Environment.NewLine,
                    composer ? "是" : "否",
                    fileInputs,
                    string.IsNullOrWhiteSpace(buttons) ? "未识别到" : buttons);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
