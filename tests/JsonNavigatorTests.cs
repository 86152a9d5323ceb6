/*
 * Check JsonNavigator's readers on dictionaries from JavaScriptSerializer: walking nested keys and
 * its two error messages, the order of fallbacks for exception text, and the three-line
 * diagnostics text with its empty fallback.
 */
using System;
using System.Collections.Generic;
using WelveLia;
using Xunit;

public class JsonNavigatorTests
{
    /// <summary>
    /// JavaScriptSerializer returns objects as Dictionary&lt;string, object&gt;, which is the shape
    /// JsonNavigator reads.
    /// </summary>
    private static Dictionary<string, object> Json(string json)
    {
        return (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json);
    }

    [Fact]
    public void GetDictionary_walks_the_keys_and_throws_on_a_missing_key_or_a_non_object()
    {
        var source = Json("{\"result\":{\"result\":{\"value\":\"x\"}}}");

        Assert.Equal("x", JsonNavigator.GetString(JsonNavigator.GetDictionary(source, "result", "result"), "value"));
        Assert.Equal("无法读取 Gemini 返回结果。", Assert.Throws<InvalidOperationException>(() => JsonNavigator.GetDictionary(source, "result", "missing")).Message);
        // "value" exists but holds a string, so this is the message for a wrong type rather than
        // for a missing key.
        Assert.Equal("Gemini 返回的数据结构不符合预期。", Assert.Throws<InvalidOperationException>(() => JsonNavigator.GetDictionary(source, "result", "result", "value")).Message);
    }

    [Fact]
    public void TryGetExceptionText_prefers_the_text_then_the_exception_description_then_a_fallback()
    {
        Assert.Equal("Uncaught", JsonNavigator.TryGetExceptionText(Json("{\"exceptionDetails\":{\"text\":\"Uncaught\",\"exception\":{\"description\":\"Error: boom\"}}}")));
        // Whitespace-only text counts as absent, so the exception description is used.
        Assert.Equal("Error: boom", JsonNavigator.TryGetExceptionText(Json("{\"exceptionDetails\":{\"text\":\" \",\"exception\":{\"description\":\"Error: boom\"}}}")));
        Assert.Equal("未知脚本异常。", JsonNavigator.TryGetExceptionText(Json("{\"result\":{}}")));
    }

    [Fact]
    public void TryGetDiagnostics_gives_three_lines_with_at_most_eight_buttons_and_falls_back_to_empty()
    {
        // Ten buttons, one of them empty: the empty one is dropped and only the first eight
        // remain, so "9" never appears.
        var diagnostics = JsonNavigator.TryGetDiagnostics(Json("{\"diagnostics\":{\"url\":\"https://gemini.google.com/app\",\"title\":\"Gemini\",\"composerFound\":true,\"fileInputCount\":1,"
            + "\"visibleButtons\":[\"1\",\"\",\"2\",\"3\",\"4\",\"5\",\"6\",\"7\",\"8\",\"9\"]}}"));

        Assert.Equal(string.Join(Environment.NewLine, "页面信息：Gemini | https://gemini.google.com/app", "输入框可见：是，上传入口数量：1", "可见按钮：1 | 2 | 3 | 4 | 5 | 6 | 7 | 8"), diagnostics);
        Assert.Equal(string.Empty, JsonNavigator.TryGetDiagnostics(Json("{\"error\":\"x\"}")));
        // A composerFound that is not a boolean gives the empty result, just as missing
        // diagnostics do.
        Assert.Equal(string.Empty, JsonNavigator.TryGetDiagnostics(Json("{\"diagnostics\":{\"composerFound\":\"perhaps\"}}")));
    }
}
