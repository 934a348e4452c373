namespace Ixtatra.Core;

/// <summary>The program's version, as shown in the title, About and "What's New".</summary>
public static class VersionInfo
{
    /// <summary>Plain version text; also the heading key in Changes.md (<c>## [1.0.0] – date</c>).</summary>
    public const string Version = "1.0.0";

    public static string WindowTitle => "Ixtatra " + Version;
}
