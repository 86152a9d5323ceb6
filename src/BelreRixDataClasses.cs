/*
 * Plain data holders with no behavior: a StylePack bundles prompt and document text with selling
 * points and a list of ThemeAngle entries, each carrying headline, subline, tag and scene-label
 * text.
 */
using System.Collections.Generic;

internal sealed class StylePack
{
    public string Key { get; set; }
    public string Label { get; set; }
    public string VersionLine { get; set; }
    public string DirectionLine { get; set; }
    public string TopInstructionZh { get; set; }
    public string MasterPrompt { get; set; }
    /// <summary>
    /// No constructor sets the list properties, so they stay null until a caller assigns them.
    /// </summary>
    public List<string> ContinuationPrompts { get; set; }
    public string DocumentText { get; set; }
    public List<string> Prompts { get; set; }
    public List<string> SellingPoints { get; set; }
    public List<ThemeAngle> Themes { get; set; }
}

internal sealed class ThemeAngle
{
    public string Kind { get; set; }
    public string Headline { get; set; }
    public string Subline { get; set; }
    public string Tag { get; set; }
    public string NetworkSceneLabel { get; set; }
}
