/*
 * Turns one ProductContext into ready-to-paste image-generation prompts for a five-banner
 * marketing campaign, in three fixed visual styles. Build looks up a StyleMeta by key and derives
 * five ThemeAngles from the product fields. It then runs each theme through the shared fragment
 * builders (scene, camera, layout, variation, ending, anti-template) to produce a per-image
 * prompt, a continuation prompt and one combined master prompt. The fragment builders branch only
 * on the style key and the theme Kind string, so the same pair always yields the same sentence.
 * The result is packed into a StylePack with a plain-text handout that puts product facts and
 * usage steps before the per-image prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class StylePromptFactory
{
    /// <summary>
    /// Produces one pack per style in the order v1, v2, v5. Each Build call recomputes themes and
    /// text on its own, so the three packs share only the product data.
    /// </summary>
    public static List<StylePack> BuildAll(ProductContext product)
    {
        return new List<StylePack>
        {
            Build(product, "v1"),
            Build(product, "v2"),
            Build(product, "v5"),
        };
    }

    /// <summary>
    /// Assembles one StylePack. An unknown styleKey is not rejected: GetMeta falls back to v1, so
    /// the returned Key is "v1" even when "v3" was asked for. SellingPointsEn must be non-null
    /// because its Count is read directly. ProductName is used unfiltered, so a null name
    /// concatenates as empty text instead of the placeholder that Display gives the other fields.
    /// </summary>
    public static StylePack Build(ProductContext product, string styleKey)
    {
        StyleMeta meta = GetMeta(styleKey);
        // Themes are built once and reused for the prompts, continuation prompts, master prompt
        // and the pack's Themes list. All four therefore describe the same five angles in the same
        // order.
        List<ThemeAngle> themes = BuildThemes(product);
        List<string> prompts = themes.Select(theme => BuildPrompt(product, meta, theme)).ToList();
        // The index passed is 1-based to match the "Image N" numbering in the master prompt, so
        // the first theme (performance) becomes Image 1.
        List<string> continuationPrompts = themes.Select((theme, index) => BuildContinuationPrompt(product, meta, theme, index + 1)).ToList();

        // The handout holds a top instruction, style lines, product facts, selling points and the
        // per-image prompts. The master and continuation prompts are not in it; they are returned
        // separately on the pack.
        List<string> doc = new List<string>();
        // TopInstruction is invoked here and again in the object initializer. Both calls give the
        // same string because the delegate only concatenates the name.
        doc.Add(meta.TopInstruction(product.ProductName));
        doc.Add(string.Empty);
        doc.Add(meta.VersionLine);
        doc.Add(meta.DirectionLine);
        doc.Add(string.Empty);
        doc.Add(product.ProductName);
        doc.Add("Product link: " + product.OriginalUrl);
        doc.Add("Required output size: 410x230 px horizontal banner");
        doc.Add(string.Empty);
        doc.Add("Product fact summary");
        // Display swaps blank or missing fields for a fixed placeholder phrase, so every fact line
        // is present even when the page gave no value.
        doc.Add("Algorithm / Coin: " + Display(product.Algorithm) + " / " + Display(product.Coin));
        doc.Add("Hashrate / Power / Efficiency: " + Display(product.Hashrate) + " / " + Display(product.Power) + " / " + Display(product.Efficiency));
        doc.Add("Input voltage: " + Display(product.Voltage));
        doc.Add("Network: " + Display(product.Network));
        doc.Add("Noise level: " + Display(product.Noise));
        doc.Add("Net dimensions / Net weight: " + Display(product.Dimensions) + " / " + Display(product.Weight));
        doc.Add("Warranty: " + Display(product.Warranty));
        doc.Add(string.Empty);
        doc.Add("Selling points");
        // Selling points are numbered from 1. An empty list leaves the heading with no entries
        // under it.
        for (int i = 0; i < product.SellingPointsEn.Count; i++)
        {
            doc.Add((i + 1) + ". " + product.SellingPointsEn[i]);
        }
        doc.Add(string.Empty);
        doc.Add("How to use");
        doc.Add("Upload a real product reference image first.");
        doc.Add("Then copy only one prompt at a time into Nano Banana so it generates one separate image per run.");
        // Each prompt gets a blank line and a "Prompt N" heading, numbered in theme order.
        for (int i = 0; i < prompts.Count; i++)
        {
            doc.Add(string.Empty);
            doc.Add("Prompt " + (i + 1));
            doc.Add(prompts[i]);
        }

        return new StylePack
        {
            Key = meta.Key,
            Label = meta.Label,
            VersionLine = meta.VersionLine,
            DirectionLine = meta.DirectionLine,
            TopInstructionZh = meta.TopInstruction(product.ProductName),
            MasterPrompt = BuildMasterPrompt(product, meta, themes),
            ContinuationPrompts = continuationPrompts,
            Prompts = prompts,
            SellingPoints = product.SellingPointsEn,
            Themes = themes,
            DocumentText = string.Join(Environment.NewLine, doc.ToArray())
        };
    }

    /// <summary>
    /// Builds the single-image prompt for one theme. It repeats the size, exact-hardware,
    /// English-only and logo rules in full, so it can be pasted on its own without the master
    /// prompt.
    /// </summary>
    private static string BuildPrompt(ProductContext product, StyleMeta meta, ThemeAngle theme)
    {
        List<string> lines = new List<string>();
        lines.Add("Create exactly one standalone image only. Do not create a collage, grid, contact sheet, or multi-panel layout. Do not generate more than one image in this run. Output one single horizontal banner sized exactly 410x230 px.");
        lines.Add(string.Empty);
        lines.Add("Use the uploaded reference image of " + product.ProductName + " and keep the real machine structure accurate, including the compact chassis silhouette, vent and fan placement, panel proportions, visible interface areas, and the same standing-versus-horizontal posture as the uploaded product reference. All text inside the image must be English only.");
        lines.Add("The generated hardware must be the exact same product as the uploaded reference image. Keep the same number of fans, the same chassis modules, the same handles, the same vents, the same ports, the same visible screws, and the same overall industrial form factor. Do not add, remove, replace, or redesign any hardware parts.");
        lines.Add("If visual fidelity conflicts with scene styling, preserve the product hardware exactly and only change the camera angle, lighting, environment, and text layout.");
        lines.Add(BuildLogoRemovalRule());
        lines.Add(BuildAntiTemplateRule(product, meta.Key, theme.Kind));
        lines.Add(string.Empty);
        lines.Add("Theme: " + theme.Headline + ".");
        // Strips the label prefix from VersionLine so the style name reads inline. For v2, "Style
        // version: V2 High-End Minimal" becomes "Style: V2 High-End Minimal."
        lines.Add("Style: " + meta.VersionLine.Replace("Style version: ", string.Empty) + ".");
        // The scene, camera, layout and variation fragments carry their own "Scene:"-style labels,
        // so they are added verbatim. The ending fragment has no label.
        lines.Add(BuildScene(product, meta.Key, theme));
        lines.Add(BuildCamera(meta.Key, theme.Kind));
        lines.Add(BuildLayout(meta.Key, theme.Kind));
        lines.Add(BuildVariationRule(theme.Kind));
        lines.Add("Headline: " + theme.Headline + ".");
        lines.Add("Subline: " + theme.Subline + ".");
        lines.Add("Small tag: " + theme.Tag + ".");
        lines.Add(BuildEnding(meta.Key, theme.Kind));
        return string.Join(Environment.NewLine, lines.ToArray());
    }

    /// <summary>
    /// Builds the one-shot prompt that asks for all images in a single response. The count "five"
    /// is written as literal text and agrees with BuildThemes, which always returns five angles.
    /// </summary>
    private static string BuildMasterPrompt(ProductContext product, StyleMeta meta, List<ThemeAngle> themes)
    {
        List<string> lines = new List<string>();
        lines.Add("Generate exactly five separate standalone images in one response.");
        lines.Add("Do not create a collage, grid, contact sheet, merged layout, or multi-panel poster.");
        lines.Add("Return five independent marketing banner images only.");
        lines.Add("Every image must be a 410x230 px horizontal banner.");
        lines.Add("All text inside every generated image must be English only.");
        lines.Add("Use the uploaded reference image of " + product.ProductName + " as the only hardware reference.");
        lines.Add("The generated hardware in all five images must be the exact same product as the uploaded reference image.");
        lines.Add("Keep the same number of fans, the same chassis modules, the same panel layout, the same ports, the same handles, the same visible screws, and the same overall industrial form factor.");
        lines.Add("You may change camera angle, scale, lighting, environment, and composition, but do not add, remove, replace, or redesign any hardware parts.");
        // The shared logo rule is followed by a second removal sentence that appears only in the
        // master prompt.
        lines.Add(BuildLogoRemovalRule());
        lines.Add("If the reference image contains logos, watermarks, seller marks, floating brand names, or corner marks that are not part of the actual hardware silhouette, remove them and render a clean unbranded product surface instead.");
        // Uses the campaign-wide anti-template wording instead of the per-theme one. styleKey is
        // passed, but that text depends only on the product.
        lines.Add(BuildCampaignAntiTemplateRule(product, meta.Key));
        // Removes the "Visual direction: " prefix so the line reads "Style direction: ..." without
        // two labels in a row.
        lines.Add("Style direction: " + meta.DirectionLine.Replace("Visual direction: ", string.Empty));
        lines.Add(string.Empty);
        lines.Add("Verified product facts");
        lines.Add("Product name: " + product.ProductName);
        lines.Add("Algorithm: " + Display(product.Algorithm));
        lines.Add("Coin: " + Display(product.Coin));
        lines.Add("Hashrate: " + Display(product.Hashrate));
        lines.Add("Power: " + Display(product.Power));
        lines.Add("Efficiency: " + Display(product.Efficiency));
        lines.Add("Input voltage: " + Display(product.Voltage));
        lines.Add("Network: " + Display(product.Network));
        lines.Add("Noise level: " + Display(product.Noise));
        lines.Add("Net dimensions: " + Display(product.Dimensions));
        lines.Add("Net weight: " + Display(product.Weight));
        lines.Add("Warranty: " + Display(product.Warranty));
        lines.Add(string.Empty);
        lines.Add("Selling points");
        for (int i = 0; i < product.SellingPointsEn.Count; i++)
        {
            lines.Add((i + 1) + ". " + product.SellingPointsEn[i]);
        }
        lines.Add(string.Empty);
        lines.Add("Image requirements");
        // Each image reuses the fragment builders, strips their own labels with Replace, and
        // re-adds them in a uniform "Label: text" form. Without the Replace a line would read
        // "Scene: Scene: ...".
        for (int i = 0; i < themes.Count; i++)
        {
            ThemeAngle theme = themes[i];
            lines.Add("Image " + (i + 1));
            lines.Add("Theme: " + theme.Headline + ".");
            lines.Add("Scene: " + BuildScene(product, meta.Key, theme).Replace("Scene: ", string.Empty));
            lines.Add("Camera: " + BuildCamera(meta.Key, theme.Kind).Replace("Camera: ", string.Empty));
            lines.Add("Layout: " + BuildLayout(meta.Key, theme.Kind).Replace("Layout: ", string.Empty));
            lines.Add("Variation rule: " + BuildVariationRule(theme.Kind).Replace("Variation rule: ", string.Empty));
            lines.Add("Headline: " + theme.Headline + ".");
            lines.Add("Subline: " + theme.Subline + ".");
            lines.Add("Small tag: " + theme.Tag + ".");
            // BuildEnding returns no label of its own, so one is supplied here.
            lines.Add("Ending constraints: " + BuildEnding(meta.Key, theme.Kind));
            // The blank line after each image leaves a trailing separator after the last one,
            // which the final Trim removes.
            lines.Add(string.Empty);
        }
        return string.Join(Environment.NewLine, lines.ToArray()).Trim();
    }

    /// <summary>
    /// Builds a short follow-up prompt that asks for one image of the campaign. It restates only
    /// the per-theme parts and refers to the facts, selling points and global rules as previously
    /// defined, so it only makes sense after the master prompt in the same conversation. imageIndex
    /// appears verbatim: the third theme yields "Generate only Image 3 now."
    /// </summary>
    private static string BuildContinuationPrompt(ProductContext product, StyleMeta meta, ThemeAngle theme, int imageIndex)
    {
        List<string> lines = new List<string>();
        lines.Add("Continue the same five-image campaign for " + product.ProductName + ".");
        lines.Add("Generate only Image " + imageIndex + " now.");
        lines.Add("Keep all previously defined verified product facts, selling points, exact-hardware rules, English-only text rule, 410x230 banner rule, and no-logo rule unchanged.");
        lines.Add("Do not create a collage, grid, merged layout, or multiple images in this turn.");
        // Only the anti-template rule, scene, camera, layout and three text lines are restated.
        // The variation rule and ending constraints are left out of this prompt.
        lines.Add(BuildAntiTemplateRule(product, meta.Key, theme.Kind));
        lines.Add(BuildScene(product, meta.Key, theme));
        lines.Add(BuildCamera(meta.Key, theme.Kind));
        lines.Add(BuildLayout(meta.Key, theme.Kind));
        lines.Add("Headline: " + theme.Headline + ".");
        lines.Add("Subline: " + theme.Subline + ".");
        lines.Add("Small tag: " + theme.Tag + ".");
        lines.Add("Return one standalone image only.");
        return string.Join(Environment.NewLine, lines.ToArray());
    }

    /// <summary>
    /// Constant wording shared by the per-image and master prompts. It takes no input, so every
    /// product gets the same text, including the same logo position.
    /// </summary>
    private static string BuildLogoRemovalRule()
    {
        return "Do not reproduce any watermark, seller badge, corner logo, overlay text, floating brand name, printed marketing slogan, or the orange logo visible in the upper-left area of the reference image. If the uploaded reference includes non-hardware logos or brand words pasted on top of the machine, remove them and render a clean product surface.";
    }

    /// <summary>
    /// Picks one of three wordings by style key. v2 and v5 each get their own text; anything else,
    /// including v1, gets the cinematic-industrial text. kind is accepted but never read, so all
    /// five themes of one style get the same rule. Each variant embeds the product's environment
    /// anchor.
    /// </summary>
    private static string BuildAntiTemplateRule(ProductContext product, string styleKey, string kind)
    {
        string environmentAnchor = BuildProductEnvironmentAnchor(product);
        if (styleKey == "v2")
        {
            return "Anti-template rule: do not use generic neon wave lines, mesh spheres, glowing wireframes, or the same dark tech background reused across other products. Build a calm premium minimal scene tailored to " + environmentAnchor + ", with different composition, materials, negative space, and typography placement from typical mining posters.";
        }
        if (styleKey == "v5")
        {
            return "Anti-template rule: do not rely on the same abstract energy lines or repeated dark-blue banner layout used for other products. Build a conversion-focused commercial scene tailored to " + environmentAnchor + ", with clearer product-specific context, stronger feature-card hierarchy, and a distinct background structure.";
        }
        return "Anti-template rule: do not reuse the same cyan energy trails, same line colors, same HUD arrangement, or same abstract mining background across different products. Build a cinematic industrial scene tailored to " + environmentAnchor + ", using product-specific environment cues, lighting, and composition.";
    }

    /// <summary>
    /// Style-independent: only the environment anchor varies, so for one product this line is
    /// identical across v1, v2 and v5.
    /// </summary>
    private static string BuildCampaignAntiTemplateRule(ProductContext product, string styleKey)
    {
        string environmentAnchor = BuildProductEnvironmentAnchor(product);
        return "Across this five-image set and across different products, avoid default template visuals such as identical glowing line colors, identical mesh waves, identical floating HUD blocks, or the same background reused for every product. Base the visual language on " + environmentAnchor + " so the campaign looks product-specific rather than template-generated.";
    }

    /// <summary>
    /// Maps product fields to one environment description by testing keyword rules in a fixed
    /// order, where the first match wins. Null fields become empty strings and all text is
    /// lowercased, so matching ignores case. Example: a name containing "Mini" with coin "BTC"
    /// returns the compact desktop text, because the mini check runs before the BTC check. A
    /// product matching none of the keywords gets the generic mining-tech sentence.
    /// </summary>
    private static string BuildProductEnvironmentAnchor(ProductContext product)
    {
        string name = (product.ProductName ?? string.Empty).ToLowerInvariant();
        string coin = (product.Coin ?? string.Empty).ToLowerInvariant();
        string algorithm = (product.Algorithm ?? string.Empty).ToLowerInvariant();
        string network = (product.Network ?? string.Empty).ToLowerInvariant();
        string voltage = (product.Voltage ?? string.Empty).ToLowerInvariant();

        // "hyd" is a substring of "hydro", so the first test alone decides this branch.
        if (name.Contains("hyd") || name.Contains("hydro"))
        {
            return "a liquid-cooling technical environment with pipework, manifolds, and industrial coolant-system cues";
        }
        if (name.Contains("mini") || coin.Contains("doge") || coin.Contains("ltc"))
        {
            return "a compact desktop or home-lab mining setup with smaller-scale deployment cues";
        }
        // Voltage matches only the literal text "100-240": "100-240V AC" qualifies, while
        // "200-240V" does not.
        if (network.Contains("wi-fi") || network.Contains("wifi") || voltage.Contains("100-240"))
        {
            return "a flexible setup-ready environment that feels suitable for compact or mixed deployment";
        }
        // Reached only when no earlier rule matched. A BTC miner whose name contains "mini", or
        // whose network mentions Wi-Fi, never gets the rack-scale text.
        if (coin.Contains("btc") || algorithm.Contains("sha-256"))
        {
            return "a professional BTC rack-scale mining environment with deeper server-room context";
        }
        return "a realistic mining-tech environment matched to the actual deployment style of the hardware";
    }

    /// <summary>
    /// Derives the five theme angles in a fixed order: performance, efficiency, deployment,
    /// connectivity, reliability. Each text falls back to a generic phrase when its field is blank,
    /// so the themes are complete even for sparse products. The network label is computed once and
    /// shared by all five.
    /// </summary>
    private static List<ThemeAngle> BuildThemes(ProductContext product)
    {
        string networkSceneLabel = BuildNetworkSceneLabel(product.Network);
        return new List<ThemeAngle>
        {
            new ThemeAngle
            {
                // The fragment builders compare against these Kind strings; "reliability" matches
                // none and takes each builder's final default branch. Example: Coin "LTC" with
                // Algorithm "Scrypt" gives the subline "Built for LTC-focused Scrypt output", and
                // without an algorithm "Built for LTC-focused output". The deployment headline
                // becomes "Wide Voltage Compatibility" for any non-blank voltage. The reliability
                // tag is built from Noise, not Warranty.
                Kind = "performance",
                Headline = string.IsNullOrWhiteSpace(product.Hashrate) ? "Mining Performance" : product.Hashrate + " Performance",
                Subline = string.IsNullOrWhiteSpace(product.Coin) ? "Built for mining output" : "Built for " + product.Coin + "-focused " + (string.IsNullOrWhiteSpace(product.Algorithm) ? string.Empty : product.Algorithm + " ") + "output",
                Tag = string.IsNullOrWhiteSpace(product.Coin) ? "High Throughput" : product.Coin + " Focused",
                NetworkSceneLabel = networkSceneLabel
            },
            new ThemeAngle
            {
                Kind = "efficiency",
                Headline = string.IsNullOrWhiteSpace(product.Efficiency) ? "Power Efficiency" : product.Efficiency + " Efficiency",
                Subline = string.IsNullOrWhiteSpace(product.Power) ? "Energy-focused mining hardware" : product.Power + " balanced power draw",
                Tag = string.IsNullOrWhiteSpace(product.Coin) ? "Energy Smart" : "Efficient " + product.Coin + " Mining",
                NetworkSceneLabel = networkSceneLabel
            },
            new ThemeAngle
            {
                Kind = "deployment",
                Headline = string.IsNullOrWhiteSpace(product.Voltage) ? "Flexible Deployment" : "Wide Voltage Compatibility",
                Subline = string.IsNullOrWhiteSpace(product.Voltage) ? "Deployment-ready hardware layout" : "Ready for " + product.Voltage + " power input",
                Tag = string.IsNullOrWhiteSpace(product.Voltage) ? "Setup Ready" : "Flexible Deployment",
                NetworkSceneLabel = networkSceneLabel
            },
            new ThemeAngle
            {
                Kind = "connectivity",
                Headline = string.IsNullOrWhiteSpace(product.Network) ? "Simple Setup" : "Easy Network Setup",
                Subline = string.IsNullOrWhiteSpace(product.Network) ? "Built for straightforward deployment" : product.Network + " ready",
                Tag = string.IsNullOrWhiteSpace(product.Network) ? "Quick Install" : "Fast Connection",
                NetworkSceneLabel = networkSceneLabel
            },
            new ThemeAngle
            {
                Kind = "reliability",
                Headline = string.IsNullOrWhiteSpace(product.Warranty) ? "Long-Run Confidence" : "Long-Run Mining",
                Subline = string.IsNullOrWhiteSpace(product.Warranty) ? "Stable hardware positioning" : product.Warranty + " warranty shown",
                Tag = string.IsNullOrWhiteSpace(product.Noise) ? "Stable Hardware" : product.Noise + " Design",
                NetworkSceneLabel = networkSceneLabel
            }
        };
    }

    /// <summary>
    /// Returns the scene sentence for a style and theme. The style sets the mood (v2 minimal, v5
    /// ecommerce, anything else cinematic-industrial), and the theme Kind then picks one of five
    /// sentences. Reliability, or any unrecognised kind, takes the last one. Every variant inserts
    /// the product name and the environment anchor, and connectivity also inserts the theme's
    /// network label.
    /// </summary>
    private static string BuildScene(ProductContext product, string styleKey, ThemeAngle theme)
    {
        string environmentAnchor = BuildProductEnvironmentAnchor(product);
        if (styleKey == "v2")
        {
            if (theme.Kind == "performance") return "Scene: one real " + product.ProductName + " as the only hero object on a gallery-like matte pedestal scene inspired by " + environmentAnchor + ", with generous negative space, graphite and stone textures, and restrained premium rim lighting.";
            if (theme.Kind == "efficiency") return "Scene: one real " + product.ProductName + " in a bright editorial technical studio inspired by " + environmentAnchor + ", with clean white material surfaces, very restrained green accents, and almost no HUD graphics.";
            if (theme.Kind == "deployment") return "Scene: one real " + product.ProductName + " in a sparse architectural setup scene derived from " + environmentAnchor + ", with calm neutral tones, subtle shadow depth, and one small compatibility panel kept far from the hardware.";
            if (theme.Kind == "connectivity") return "Scene: one real " + product.ProductName + " in a premium minimalist workspace inspired by " + environmentAnchor + ", with tiny " + theme.NetworkSceneLabel + " indicators placed away from the product and a clean magazine-like composition.";
            return "Scene: one real " + product.ProductName + " as the only hero object in a calm industrial-luxury environment inspired by " + environmentAnchor + ", with soft edge lighting, understated materials, and one compact long-run confidence badge.";
        }

        if (styleKey == "v5")
        {
            if (theme.Kind == "performance") return "Scene: one real " + product.ProductName + " as the only hero object in a bold ecommerce hero scene based on " + environmentAnchor + ", with high contrast lighting, a large conversion-driven headline block, and a strong rectangular feature badge.";
            if (theme.Kind == "efficiency") return "Scene: one real " + product.ProductName + " in a bright retail-tech composition based on " + environmentAnchor + ", with a stronger metric-first efficiency card, cleaner commercial surfaces, and restrained green accents instead of generic energy waves.";
            if (theme.Kind == "deployment") return "Scene: one real " + product.ProductName + " in a sales-banner setup scene based on " + environmentAnchor + ", with a bold compatibility panel, practical deployment cues, and a clearer ecommerce benefit-box layout.";
            if (theme.Kind == "connectivity") return "Scene: one real " + product.ProductName + " in a crisp product-feature scene based on " + environmentAnchor + ", with visible connection-side storytelling, bold " + theme.NetworkSceneLabel + " icons, and stronger marketplace-banner hierarchy.";
            return "Scene: one real " + product.ProductName + " as the only hero object in a conversion-focused commercial scene inspired by " + environmentAnchor + ", with cleaner blue-orange highlights, one warranty badge, and one compact reliability feature card.";
        }

        // Style keys other than v2 and v5 reach this default block, which is the v1 wording.
        if (theme.Kind == "performance") return "Scene: one real " + product.ProductName + " as the only hero object in a cinematic industrial mining scene inspired by " + environmentAnchor + ", with controlled energy accents and one compact data panel.";
        if (theme.Kind == "efficiency") return "Scene: one real " + product.ProductName + " in a brighter technical performance space inspired by " + environmentAnchor + ", with restrained efficiency cues and cleaner lighting instead of repeated abstract line backgrounds.";
        if (theme.Kind == "deployment") return "Scene: one real " + product.ProductName + " in a believable deployment environment derived from " + environmentAnchor + ", with practical setup depth, realistic surfaces, and subtle infrastructure cues.";
        if (theme.Kind == "connectivity") return "Scene: one real " + product.ProductName + " in a setup environment inspired by " + environmentAnchor + ", with subtle UI callouts suggesting " + theme.NetworkSceneLabel + " and a clearly different background structure from the performance image.";
        return "Scene: one real " + product.ProductName + " as the only hero object in a refined industrial-tech confidence scene inspired by " + environmentAnchor + ", with a different mood, stronger material depth, and one compact long-run data badge.";
    }

    /// <summary>
    /// Camera wording depends almost only on kind. styleKey matters only for efficiency: v2 gets a
    /// side-profile top-down shot, and every other style gets the three-quarter airflow shot.
    /// </summary>
    private static string BuildCamera(string styleKey, string kind)
    {
        if (kind == "performance") return "Camera: dramatic low-angle front three-quarter hero shot with the machine large in frame.";
        if (kind == "efficiency") return styleKey == "v2" ? "Camera: clean side profile with a slight top-down angle and more breathing room around the hardware." : "Camera: side-oriented efficiency shot with a measured three-quarter angle and visible airflow direction.";
        if (kind == "deployment") return "Camera: wider environmental shot showing the product in a believable deployment setting instead of a pure studio close-up.";
        if (kind == "connectivity") return "Camera: elevated setup view with visible ports and connection-side details, not the same hero angle as the performance poster.";
        return "Camera: mid-range industrial beauty shot with deeper depth and a more dramatic long-run hardware mood.";
    }

    /// <summary>
    /// Text branches by kind first, then by style, but not every kind separates all three styles.
    /// Deployment and the final default only separate v2 from the rest, and connectivity only
    /// separates v5. Performance and efficiency have distinct text for v2, v5 and the others.
    /// </summary>
    private static string BuildLayout(string styleKey, string kind)
    {
        if (kind == "performance")
        {
            return styleKey == "v2"
                ? "Layout: museum-poster composition with large negative space, a quieter title zone, and a product placement that does not mimic the common mining-banner left-right split."
                : styleKey == "v5"
                    ? "Layout: strong ecommerce hierarchy with large conversion headline, bold badge block, and a cleaner commercial card system."
                    : "Layout: cinematic industrial composition with the product dominant in frame, separated metric zone, and a distinct hero-banner balance.";
        }
        if (kind == "efficiency")
        {
            return styleKey == "v5"
                ? "Layout: bold metric-first composition with a strong efficiency card and more open space behind the machine."
                : styleKey == "v2"
                    ? "Layout: quiet editorial composition with asymmetric whitespace, minimal chip labels, and very restrained graphic density."
                    : "Layout: balanced technical banner with the machine offset from center and the text block kept clearly separate.";
        }
        if (kind == "deployment")
        {
            return styleKey == "v2"
                ? "Layout: sparse panoramic composition with architectural depth and a very small information block."
                : "Layout: wide horizontal composition with more background depth, small text zone, and no repeated centered hero placement.";
        }
        if (kind == "connectivity")
        {
            return styleKey == "v5"
                ? "Layout: feature-led marketplace layout with bolder icons, stronger benefit card hierarchy, and cleaner retail spacing."
                : "Layout: top-left or top-right text block, connection callouts away from the product body, and clearer negative space.";
        }
        return styleKey == "v2"
            ? "Layout: understated premium balance with one small confidence badge and broad empty space."
            : "Layout: cinematic industrial banner with one warranty or stability badge, asymmetric composition, and a distinct text zone.";
    }

    /// <summary>
    /// Style-independent: a theme kind gets the same variation sentence in every style. This
    /// sentence is used in the per-image and master prompts but not in continuation prompts.
    /// </summary>
    private static string BuildVariationRule(string kind)
    {
        if (kind == "performance") return "Variation rule: keep this poster visually bold and cinematic, and do not reuse the same background structure as the other four images in the set.";
        if (kind == "efficiency") return "Variation rule: make this image feel cleaner and brighter than the other posters, with a clearly different camera angle and energy treatment.";
        if (kind == "deployment") return "Variation rule: make this image feel like a real use or setup environment, not just another isolated studio hero render.";
        if (kind == "connectivity") return "Variation rule: focus on ports, setup logic, and connection storytelling so the scene does not look like a recolored copy of the performance image.";
        return "Variation rule: emphasize durability and long-run confidence with a different mood, lighting, and text placement from the other four posters.";
    }

    /// <summary>
    /// Closing constraint line chosen by style, then by kind, with the same branching shape as
    /// BuildScene. Every variant ends with a ban on Chinese text, backing the English-only rule
    /// stated earlier in the prompts.
    /// </summary>
    private static string BuildEnding(string styleKey, string kind)
    {
        if (styleKey == "v2")
        {
            if (kind == "performance") return "High-end minimal commercial CGI, elegant typography, nearly no HUD graphics, no unrelated brands, no extra miners, no template neon waves, no Chinese text.";
            if (kind == "efficiency") return "Minimal premium poster design, generous whitespace, clean readable typography, restrained lighting, no ROI claims, no collage, no glowing template lines, no Chinese text.";
            if (kind == "deployment") return "Luxury minimal website-banner look, sparse composition, subtle premium lighting, one machine only, no extra accessories unless minimal cables are needed, no collage, no template tech background, no Chinese text.";
            if (kind == "connectivity") return "Minimal conversion-friendly banner, subtle UI accents only, no crowded panels, no clutter, no extra brands, no repeated generic wireframes, no collage, no Chinese text.";
            return "Sophisticated minimal CGI, one clear message only, understated premium mood, no unsupported silent-mining promise, no collage, no seller logo or brand overlay, no Chinese text.";
        }

        if (styleKey == "v5")
        {
            if (kind == "performance") return "High-conversion ecommerce banner, big readable typography, strong focal contrast, no price, no unrelated brands, no extra miners, no repeated dark-blue default template, no Chinese text.";
            if (kind == "efficiency") return "Sharp ecommerce promo style, strong metric-first layout, crisp readable typography, no ROI claims, no collage, no reused generic energy-wave background, no Chinese text.";
            if (kind == "deployment") return "E-commerce feature banner style, direct readable layout, one machine only, no unnecessary accessories, no collage, no repeated template studio, no Chinese text.";
            if (kind == "connectivity") return "Conversion-focused commercial banner, strong text hierarchy, no clutter, no extra brands, no collage, no repetitive abstract line graphics, no Chinese text.";
            return "E-commerce hero banner, direct readable sales layout, one clear message only, no unsupported silent-mining promise, no collage, no seller logo or brand overlay, no Chinese text.";
        }

        if (kind == "performance") return "Commercial CGI quality, crisp readable typography, no unrelated brands, no extra miners, no repeated neon mesh template, no Chinese text.";
        if (kind == "efficiency") return "Premium poster style, readable typography, no ROI claims, no collage, no reused glowing-line background, no Chinese text.";
        if (kind == "deployment") return "One machine only, no extra accessories unless minimal cables are needed, no collage, no repeated template setup background, no Chinese text.";
        if (kind == "connectivity") return "Clean commercial poster look, no clutter, no extra brands, no collage, no repetitive abstract UI wallpaper, no Chinese text.";
        return "High-end commercial CGI style, one clear message only, no unsupported silent-mining promise, no collage, no seller logo or brand overlay, no Chinese text.";
    }

    /// <summary>
    /// Turns the raw network field into a short label for scene text. Blank input gives "network".
    /// Input containing both "ethernet" and "wi-fi" returns the fixed "Ethernet and Wi-Fi".
    /// Otherwise the lowercased text is split on "/" and ",", and each part is trimmed, capitalised
    /// and joined with " and ". So "WiFi / LAN" becomes "Wifi and Lan", since only the first letter
    /// is restored. Text made only of separators yields an empty label.
    /// </summary>
    private static string BuildNetworkSceneLabel(string network)
    {
        if (string.IsNullOrWhiteSpace(network)) return "network";
        string lower = network.ToLowerInvariant();
        if (lower.Contains("ethernet") && lower.Contains("wi-fi")) return "Ethernet and Wi-Fi";
        return string.Join(" and ", lower.Split(new[] { '/', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Capitalize).ToArray());
    }

    /// <summary>
    /// Trims first, so spaces left by the split do not block capitalisation. Null or all-space
    /// input returns an empty string.
    /// </summary>
    private static string Capitalize(string text)
    {
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0) return text;
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>
    /// Null, empty and whitespace-only values are treated alike, so a field holding only spaces
    /// shows the placeholder.
    /// </summary>
    private static string Display(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Not explicitly stated on page" : value;
    }

    /// <summary>
    /// Returns the style definition for a key. Only "v2" and "v5" are recognised; any other key,
    /// including null, returns the v1 definition, whose Key is always "v1". A new StyleMeta is
    /// created on each call, so callers never share instances.
    /// </summary>
    private static StyleMeta GetMeta(string key)
    {
        if (key == "v2")
        {
            // Label and TopInstruction are Chinese-language text. VersionLine and DirectionLine
            // are English and are copied into the prompts and handout, sometimes with their prefix
            // stripped.
            return new StyleMeta
            {
                Key = "v2",
                Label = "V2 高端极简版",
                VersionLine = "Style version: V2 High-End Minimal",
                DirectionLine = "Visual direction: luxury minimal brand-banner look, restrained HUD usage, more negative space, softer premium lighting, and cleaner composition.",
                TopInstruction = delegate(string productName) { return "产品信息：" + productName + "。按V2高端极简版风格，为我生成五张单独的图片，不可以合并在一起；尺寸均为410*230px；图片中不可以出现中文。"; }
            };
        }

        if (key == "v5")
        {
            return new StyleMeta
            {
                Key = "v5",
                Label = "V5 电商转化版",
                VersionLine = "Style version: V5 E-commerce Conversion",
                DirectionLine = "Visual direction: bold marketplace banner look, larger headline blocks, stronger color contrast, clear badges, and a more direct conversion-focused layout.",
                TopInstruction = delegate(string productName) { return "产品信息：" + productName + "。按V5电商转化版风格，为我生成五张单独的图片，不可以合并在一起；尺寸均为410*230px；图片中不可以出现中文。"; }
            };
        }

        // Unlike the v2 and v5 versions, the v1 TopInstruction names no style.
        return new StyleMeta
        {
            Key = "v1",
            Label = "V1 标准营销海报版",
            VersionLine = "Style version: V1 Standard Marketing Poster",
            DirectionLine = "Visual direction: premium dark mining-tech banner, subtle energy trails, compact HUD accents, clear headline hierarchy, and stable commercial CGI output.",
            TopInstruction = delegate(string productName) { return "产品信息：" + productName + "。为我生成五张单独的图片，不可以合并在一起；尺寸均为410*230px；图片中不可以出现中文。"; }
        };
    }

    /// <summary>
    /// Per-style settings used by Build and the prompt builders. Key is the value every fragment
    /// builder branches on.
    /// </summary>
    private sealed class StyleMeta
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string VersionLine { get; set; }
        public string DirectionLine { get; set; }
        /// <summary>
        /// A function rather than a string because the product name is only known when Build runs.
        /// It must be set, since Build invokes it without a null check.
        /// </summary>
        public Func<string, string> TopInstruction { get; set; }
    }
}
