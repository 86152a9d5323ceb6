/*
 * Check BelreRixProductParser's link handling and field normalisation, and the shape of the packs
 * that StylePromptFactory builds from a product. FetchAsync tests go through a product link; the
 * Parse helper feeds HTML fragments straight to the parser to cover single fields and
 * selling-point lines.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class ProductTests
{
    private static ProductContext Parse(string html)
    {
        // The two URL arguments are fixed placeholders because these tests read only the parsed
        // fields.
        return BelreRixProductParser.Parse(html, "original", "scrape");
    }

    [Fact]
    public async Task FetchAsync_reads_a_www_or_plain_http_link_through_the_mobile_host_over_https_without_its_query()
    {
        // The query is dropped, and the host becomes m.belrerix.com over https, while OriginalUrl
        // keeps the link exactly as given.
        var product = await BelreRixProductParser.FetchAsync("https://www.belrerix.com/products/atlas-a1?ref=banner");

        Assert.Equal("https://m.belrerix.com/products/atlas-a1", product.ScrapeUrl);
        Assert.Equal("https://www.belrerix.com/products/atlas-a1?ref=banner", product.OriginalUrl);
        Assert.Equal("BelreRix Atlas A1 200Th/s", product.ProductName);
        // Eleven fields are compared as one array, so a mismatch shows every field at once.
        Assert.Equal(new[] { "SHA-256", "BTC", "200 Th/s", "3500 W", "17.5J/Th", "380~415V AC", "Ethernet", "75 dB", "400*195*290 mm", "16.1 kg", "1 year" },
            new[] { product.Algorithm, product.Coin, product.Hashrate, product.Power, product.Efficiency, product.Voltage, product.Network, product.Noise, product.Dimensions, product.Weight, product.Warranty });
        Assert.Equal(5, product.SellingPointsEn.Count);
        Assert.StartsWith("Built for SHA-256 and optimized for BTC mining", product.SellingPointsEn[0]);
        var plain = await BelreRixProductParser.FetchAsync("http://www.belrerix.com/products/atlas-a1");
        Assert.Equal("https://m.belrerix.com/products/atlas-a1", plain.ScrapeUrl);
    }

    [Theory]
    [InlineData("not a link", "请输入有效的 BelreRix 产品链接。")]
    [InlineData("https://www.example.com/products/atlas-a1", "当前仅支持 BelreRix 产品页链接。")]
    public async Task FetchAsync_refuses_an_invalid_link_or_a_foreign_host(string link, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => BelreRixProductParser.FetchAsync(link));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task BuildAll_gives_three_packs_of_five_prompts_continuations_and_master_blocks()
    {
        // This product's page has no power or voltage, as the "Not explicitly stated on page"
        // checks below show.
        var product = await BelreRixProductParser.FetchAsync("https://m.belrerix.com/products/mini-m1");

        var packs = StylePromptFactory.BuildAll(product);

        // Three packs with the keys v1, v2 and v5, in that order.
        Assert.Equal(new[] { "v1", "v2", "v5" }, packs.Select(pack => pack.Key));
        foreach (var pack in packs)
        {
            Assert.Equal(5, pack.Prompts.Count);
            Assert.Equal(5, pack.ContinuationPrompts.Count);
            for (var i = 1; i <= 5; i++)
            {
                Assert.Contains("Generate only Image " + i + " now.", pack.ContinuationPrompts[i - 1]);
                // Each "Image n" header stands on its own line in the master prompt, the layout
                // the campaign test also uses.
                Assert.Contains(Environment.NewLine + "Image " + i + Environment.NewLine, pack.MasterPrompt);
            }
            Assert.Contains("Power: Not explicitly stated on page", pack.MasterPrompt);
            Assert.Contains("Prompt 5", pack.DocumentText);
        }
        Assert.Contains("Input voltage: Not explicitly stated on page", packs[0].DocumentText);
    }

    /// <summary>
    /// The voltage label is read from a table cell, after an ASCII colon, after a full-width colon,
    /// or after a plain space.
    /// </summary>
    [Theory]
    [InlineData("<table><tr><td>Input Voltage</td><td>220V</td></tr></table>")]
    [InlineData("<li>Input Voltage: 220V</li>")]
    [InlineData("<li>Input Voltage：220V</li>")]
    [InlineData("<li>Input Voltage 220V</li>")]
    public void Labelled_values_are_read_from_each_layout(string html)
    {
        Assert.Equal("220V", Parse(html).Voltage);
    }

    /// <summary>
    /// Units are normalised with a space before them, a zero rate gives an empty value, and the
    /// page title is the fallback source.
    /// </summary>
    [Theory]
    [InlineData("<li>Hashrate: 110 th/s</li>", "110 Th/s")]
    [InlineData("<li>Hashrate: 500 h/s</li>", "500 H/s")]
    [InlineData("<li>Hashrate: 0 TH/s</li>", "")]
    [InlineData("<title>Rig 95TH/s | BelreRix</title>", "95 Th/s")]
    public void Hashrate_is_normalized(string html, string expected)
    {
        Assert.Equal(expected, Parse(html).Hashrate);
    }

    /// <summary>
    /// A zero power gives empty; text that is not a plain number is kept as written.
    /// </summary>
    [Theory]
    [InlineData("<li>Power: 0 W</li>", "")]
    [InlineData("<li>Power: 1.2.3 W</li>", "1.2.3 W")]
    [InlineData("<li>Power: about 3kW</li>", "about 3kW")]
    public void Power_is_normalized(string html, string expected)
    {
        Assert.Equal(expected, Parse(html).Power);
    }

    [Fact]
    public void Efficiency_dimensions_weight_and_title_are_normalized()
    {
        // Lowercase "j/th" becomes "16J/Th" with no space, "x" becomes "*", "16.1KG" becomes "16.1
        // kg", and " | BelreRix" is cut from the title.
        var product = Parse("<title>Atlas Z | BelreRix</title><p>Energy Efficiency Ratio: 16 j/th</p>"
            + "<li>Net Dimensions: 400 x 195 x 290 mm</li><li>Net Weight: 16.1KG</li>");

        Assert.Equal("16J/Th", product.Efficiency);
        Assert.Equal("400*195*290 mm", product.Dimensions);
        Assert.Equal("16.1 kg", product.Weight);
        Assert.Equal("Atlas Z", product.ProductName);
    }

    [Fact]
    public void Selling_points_fall_back_and_skip_lines_without_their_fields()
    {
        var product = Parse("<p>Energy Efficiency Ratio: 16 j/th</p>");

        // Only efficiency is present, so just the fallback first line remains, with generic
        // wording for algorithm and coin; every other line is skipped.
        Assert.Equal(new[] { "Built for the listed algorithm and optimized for its target coin set mining with a clear performance-focused positioning." },
            product.SellingPointsEn);
    }

    [Fact]
    public void Selling_points_use_the_power_line_and_join_deployment_and_operation_facts()
    {
        var product = Parse("<li>Power: 3000W</li><li>Input Voltage: 220V</li><li>Network Connection Mode: Ethernet</li><li>Noise level: 75 dB</li><li>Warranty: 1 year</li>");

        // Skip(1) leaves out the first line; the other three are built from power, from voltage
        // with network, and from noise with warranty.
        Assert.Equal(new[]
        {
            "3000 W is a usable power headline for deployment-focused visuals without unsupported claims.",
            "220V input plus Ethernet supports a flexible deployment and easy setup message.",
            "75 dB and 1 year support a long-run deployment angle without overclaiming silent operation."
        }, product.SellingPointsEn.Skip(1));
    }
}
