/*
 * Turns a product page link from one of the supported hosts into a ProductContext of cleaned spec
 * strings. FetchAsync validates and rewrites the link, downloads the page and passes the HTML to
 * Parse. Parse pulls each field with regular expressions, trying sources in a fixed priority, then
 * normalizes units. Its last step derives English selling-point sentences from the fields already
 * filled. The only shared state is the read-only host set.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class BelreRixProductParser
{
    /// <summary>
    /// The host check is case-insensitive. Any host not listed here, including the bare domain
    /// without a subdomain, is rejected before a download starts.
    /// </summary>
    private static readonly HashSet<string> SupportedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "www.belrerix.com",
        "m.belrerix.com"
    };

    /// <summary>
    /// Bad or foreign links throw InvalidOperationException before any network call. Download
    /// failures surface from the awaited call. The result keeps the caller's raw link as
    /// OriginalUrl and the rewritten one as ScrapeUrl.
    /// </summary>
    public static async Task<ProductContext> FetchAsync(string productUrl)
    {
        var normalizedUrl = NormalizeUrl(productUrl);
        using (var client = new WebClient())
        {
            client.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0";
            client.Encoding = Encoding.UTF8;
            var html = await client.DownloadStringTaskAsync(normalizedUrl);
            return Parse(html, productUrl, normalizedUrl);
        }
    }

    private static string NormalizeUrl(string raw)
    {
        Uri uri;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out uri))
        {
            throw new InvalidOperationException("请输入有效的 BelreRix 产品链接。");
        }
        if (!SupportedHosts.Contains(uri.Host))
        {
            throw new InvalidOperationException("当前仅支持 BelreRix 产品页链接。");
        }

        // The link is rewritten to https on the mobile host. Port -1 drops any explicit port, and
        // the query string is cleared. The path and fragment are kept, so both hosts resolve to
        // the same page address.
        var builder = new UriBuilder(uri);
        builder.Scheme = "https";
        builder.Port = -1;
        builder.Host = "m.belrerix.com";
        builder.Query = string.Empty;
        return builder.Uri.ToString();
    }

    /// <summary>
    /// Parse needs no network, so it can run on saved HTML. Each field ends up as a string, and it
    /// is empty when no source matched.
    /// </summary>
    public static ProductContext Parse(string html, string originalUrl, string scrapeUrl)
    {
        // This is the whole page with its tags replaced by spaces, entities decoded and whitespace
        // collapsed onto one line. Patterns that must read across tag boundaries use this text.
        var text = HtmlToText(html);
        // The title loses a trailing brand suffix after a pipe. It also serves as a fallback for
        // the product name and a source for the hashrate.
        var title = CleanupTitle(StripTags(ExtractFirst(html, "(?is)<title[^>]*>(.*?)</title>")));
        // These patterns match only when the name or property attribute comes before content
        // within the meta tag.
        var description = FirstNonEmpty(
            HtmlDecode(ExtractFirst(html, "(?is)<meta[^>]+name=[\"']description[\"'][^>]+content=[\"'](.*?)[\"']")),
            HtmlDecode(ExtractFirst(html, "(?is)<meta[^>]+property=[\"']og:description[\"'][^>]+content=[\"'](.*?)[\"']"))
        );

        var product = new ProductContext
        {
            OriginalUrl = originalUrl,
            ScrapeUrl = scrapeUrl,
            ProductName = FirstNonEmpty(StripTags(ExtractFirst(html, "(?is)<h1[^>]*>(.*?)</h1>")), title),
            Description = description
        };

        // Each chain lists its sources in priority order: the meta description sentence first,
        // then labeled HTML, then the flattened text. FirstNonEmpty keeps the first non-blank hit.
        product.Algorithm = FirstNonEmpty(
            ExtractFirst(product.Description, "(?i)engineered\\s+for\\s+the\\s+([A-Za-z0-9.+\\-/]+)\\s+algorithm"),
            SearchLabeledValue(html, "Algorithm"),
            ExtractFirst(text, "(?i)\\bAlgorithm\\b\\s*[:：]?\\s*([A-Za-z0-9.+\\-/]+)")
        );
        product.Coin = FirstNonEmpty(
            ExtractFirst(product.Description, "(?i)mining\\s+([A-Z0-9]+)\\s*(?:\\(|in\\b|$)"),
            ExtractFirst(html, "(?is)Minable Coins[\\s\\S]*?<img[^>]+>\\s*([A-Z0-9]+)"),
            ExtractFirst(product.Description, "(?i)for\\s+([A-Z0-9]+)\\s+mining")
        );
        // Example: a title holding "500 MH/s" yields "500 MH/s", which NormalizeHashrate turns
        // into "500 Mh/s".
        product.Hashrate = NormalizeHashrate(FirstNonEmpty(
            ExtractFirst(product.Description, "(?i)maximum\\s+hashrate\\s+of\\s*([0-9.]+\\s*[A-Za-z/]+)"),
            ExtractFirst(title, "(?i)\\b([0-9.]+\\s*[KMGTP]?(?:h|H)/s)\\b"),
            ExtractFirst(text, "(?i)Hashrate(?:\\([^)]+\\))?\\s*[:：]?\\s*([0-9.]+\\s*[A-Za-z/]+)"),
            SearchLabeledValue(html, "Hashrate")
        ));
        // "Power Consumption" is tried before "Power" because the shorter label would also match
        // at the start of the longer one.
        product.Power = NormalizePower(FirstNonEmpty(
            ExtractFirst(product.Description, "(?i)power\\s+consumption\\s+of\\s*([0-9.]+\\s*W)"),
            SearchLabeledValue(html, "Power Consumption"),
            SearchLabeledValue(html, "Power")
        ));
        product.Efficiency = NormalizeEfficiency(FirstNonEmpty(
            ExtractFirst(product.Description, "(?i)energy\\s+efficiency(?:\\s+of)?\\s*([0-9.]+\\s*[A-Za-z/]+)"),
            ExtractFirst(text, "(?i)Energy Efficiency Ratio\\s*[:：]?\\s*([0-9.]+\\s*[A-Za-z/]+)"),
            ExtractFirst(product.Description, "(?i)energy efficiency(?: of)?\\s*([0-9.]+\\s*[A-Za-z/]+)")
        ));
        // These fields rely on the labeled search alone, so they stay empty when the page lacks
        // that exact label text.
        product.Voltage = SearchLabeledValue(html, "Input Voltage");
        product.Network = SearchLabeledValue(html, "Network Connection Mode");
        product.Noise = SearchLabeledValue(html, "Noise level");
        product.Dimensions = NormalizeDimensions(SearchLabeledValue(html, "Net Dimensions"));
        product.Weight = NormalizeWeight(SearchLabeledValue(html, "Net Weight"));
        product.Warranty = SearchLabeledValue(html, "Warranty");
        // This must run after every field above is set, since it reads them.
        product.SellingPointsEn = BuildSellingPoints(product);
        return product;
    }

    /// <summary>
    /// The first sentence is always added, with placeholder wording when the algorithm or coin is
    /// blank. Each later branch adds at most one sentence, so the result holds one to five
    /// sentences.
    /// </summary>
    private static List<string> BuildSellingPoints(ProductContext product)
    {
        var points = new List<string>();
        var algo = string.IsNullOrWhiteSpace(product.Algorithm) ? "the listed algorithm" : product.Algorithm;
        var coin = string.IsNullOrWhiteSpace(product.Coin) ? "its target coin set" : product.Coin;
        points.Add(string.Format("Built for {0} and optimized for {1} mining with a clear performance-focused positioning.", algo, coin));
        if (!string.IsNullOrWhiteSpace(product.Hashrate))
        {
            points.Add(string.Format("{0} is the strongest single-message headline angle for a hero performance banner.", product.Hashrate));
        }
        // An efficiency figure without a power figure adds no sentence at all.
        if (!string.IsNullOrWhiteSpace(product.Efficiency) && !string.IsNullOrWhiteSpace(product.Power))
        {
            points.Add(string.Format("{0} at {1} supports an efficiency-focused visual without adding unsupported ROI claims.", product.Efficiency, product.Power));
        }
        else if (!string.IsNullOrWhiteSpace(product.Power))
        {
            points.Add(string.Format("{0} is a usable power headline for deployment-focused visuals without unsupported claims.", product.Power));
        }
        if (!string.IsNullOrWhiteSpace(product.Voltage) || !string.IsNullOrWhiteSpace(product.Network))
        {
            var deployParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(product.Voltage)) deployParts.Add(product.Voltage + " input");
            if (!string.IsNullOrWhiteSpace(product.Network)) deployParts.Add(product.Network);
            // Example: Voltage "220V" and Network "Ethernet" give "220V input plus Ethernet
            // supports a flexible deployment and easy setup message."
            points.Add(string.Join(" plus ", deployParts.ToArray()) + " supports a flexible deployment and easy setup message.");
        }
        if (!string.IsNullOrWhiteSpace(product.Noise) || !string.IsNullOrWhiteSpace(product.Warranty))
        {
            var opsParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(product.Noise)) opsParts.Add(product.Noise);
            if (!string.IsNullOrWhiteSpace(product.Warranty)) opsParts.Add(product.Warranty);
            points.Add(string.Join(" and ", opsParts.ToArray()) + " support a long-run deployment angle without overclaiming silent operation.");
        }
        return points.Take(5).ToList();
    }

    /// <summary>
    /// Three layouts are tried in order: the label followed by one closing and one opening tag and
    /// then text, as in adjacent table cells; then the label and a colon; then the label and
    /// whitespace. Matching is case-insensitive over the raw HTML. The first occurrence anywhere in
    /// the page wins.
    /// </summary>
    private static string SearchLabeledValue(string html, string label)
    {
        var patterns = new[]
        {
            string.Format("(?is){0}\\s*</[^>]+>\\s*<[^>]+>\\s*([^<]+)", Regex.Escape(label)),
            string.Format("(?is){0}\\s*[:：]\\s*([^<\\r\\n]+)", Regex.Escape(label)),
            string.Format("(?is){0}\\s+([^<\\r\\n]+)", Regex.Escape(label))
        };
        foreach (var pattern in patterns)
        {
            var value = ExtractFirst(html, pattern);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return NormalizeWhitespace(HtmlDecode(StripTags(value)));
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Example: "3250W" becomes "3250 W", and "0 W" becomes empty. Input without a W figure is
    /// returned unchanged.
    /// </summary>
    private static string NormalizePower(string value)
    {
        var match = Regex.Match(value ?? string.Empty, @"([0-9.]+)\s*W", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return value;
        }
        double parsed;
        // The zero check applies only when the number parses. A string such as "1.2.3" fails to
        // parse and passes through as "1.2.3 W".
        if (double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed <= 0)
        {
            return string.Empty;
        }
        return match.Groups[1].Value + " W";
    }

    private static string NormalizeHashrate(string value)
    {
        // The unit prefix is uppercased and h/s is appended. For example, "1.2 kh/s" becomes "1.2
        // Kh/s", and a bare figure gets " H/s".
        var match = Regex.Match(value ?? string.Empty, @"([0-9.]+)\s*([KMGTP]?)\s*[Hh]/s", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return value;
        }
        double parsed;
        if (double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed <= 0)
        {
            return string.Empty;
        }
        var unit = match.Groups[2].Value;
        unit = string.IsNullOrWhiteSpace(unit) ? string.Empty : unit.ToUpperInvariant();
        return match.Groups[1].Value + (string.IsNullOrWhiteSpace(unit) ? " H/s" : " " + unit + "h/s");
    }

    private static string NormalizeEfficiency(string value)
    {
        var match = Regex.Match(value ?? string.Empty, @"([0-9.]+)\s*([A-Za-z/]+)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return value;
        }
        double parsed;
        if (double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed <= 0)
        {
            return string.Empty;
        }
        // Only these four casings are rewritten, and no space is inserted. For example, "21.5
        // j/th" becomes "21.5J/Th".
        var unit = match.Groups[2].Value.Replace("j/th", "J/Th").Replace("J/TH", "J/Th").Replace("j/TH", "J/Th").Replace("j/Th", "J/Th");
        return match.Groups[1].Value + unit;
    }

    private static string NormalizeDimensions(string value)
    {
        // Spaces are removed first, so "400 x 195 x 290 mm" becomes "400x195x290mm" before
        // matching and is returned as "400*195*290 mm".
        var compact = NormalizeWhitespace(value).Replace(" ", string.Empty);
        var match = Regex.Match(compact, @"([0-9.]+[*xX][0-9.]+[*xX][0-9.]+)(mm)?", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            return match.Groups[1].Value.Replace("x", "*").Replace("X", "*") + " mm";
        }
        return value;
    }

    private static string NormalizeWeight(string value)
    {
        var match = Regex.Match(value ?? string.Empty, @"([0-9.]+)\s*kg", RegexOptions.IgnoreCase);
        // Example: "14.5KG" becomes "14.5 kg". Text without a kg figure is returned as given.
        return match.Success ? match.Groups[1].Value + " kg" : value;
    }

    private static string CleanupTitle(string title)
    {
        return Regex.Replace(title ?? string.Empty, @"\s*\|\s*BelreRix\s*$", string.Empty, RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// Returns the trimmed first capture group, or empty when the input is empty or nothing
    /// matches. Inline flags in each pattern control case and dot behavior.
    /// </summary>
    private static string ExtractFirst(string input, string pattern)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }
        var match = Regex.Match(input, pattern);
        return match.Success && match.Groups.Count > 1 ? match.Groups[1].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// The whitespace is collapsed only on the winning value. When all values are blank, the result
    /// is an empty string, never null.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return NormalizeWhitespace(value);
            }
        }
        return string.Empty;
    }

    private static string HtmlToText(string html)
    {
        return NormalizeWhitespace(HtmlDecode(StripTags(html)));
    }

    private static string StripTags(string html)
    {
        // Each tag becomes a space so that text from neighboring cells does not merge. Without the
        // singleline flag, a tag spanning a line break is left in place.
        return Regex.Replace(html ?? string.Empty, "<.*?>", " ");
    }

    private static string HtmlDecode(string value)
    {
        return WebUtility.HtmlDecode(value ?? string.Empty);
    }

    private static string NormalizeWhitespace(string value)
    {
        // Non-breaking spaces become plain spaces, runs of whitespace collapse to one space, and
        // the ends are trimmed. A null input yields an empty string.
        return Regex.Replace((value ?? string.Empty).Replace("\u00A0", " "), @"\s+", " ").Trim();
    }
}
