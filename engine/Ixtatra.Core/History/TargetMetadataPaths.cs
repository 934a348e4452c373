namespace Ixtatra.Core.History;

/// <summary>
/// Where a target keeps its metadata: the <c>.ixtatra</c> folder at a per-file target's root, or beside the archive for a
/// single archive (files named after the archive). Target scans ignore this folder.
/// </summary>
public static class TargetMetadataPaths
{
    public const string FolderName = ".ixtatra";

    /// <summary>Whether a target-relative ('/'-separated) path lies in the metadata folder.</summary>
    public static bool IsMetadata(string relativePath) =>
        relativePath.StartsWith(FolderName + "/", StringComparison.OrdinalIgnoreCase);

    public static string MetadataDirectory(string targetPath, bool isSingleArchive) =>
        Path.Combine(isSingleArchive ? Path.GetDirectoryName(Path.GetFullPath(targetPath)) ?? "" : targetPath, FolderName);

    public static string ManifestPath(string targetPath, bool isSingleArchive, bool encryptedMetadata) =>
        MetadataFile(targetPath, isSingleArchive, encryptedMetadata ? "manifest.enc" : "manifest.json");

    public static string RunHistoryPath(string targetPath, bool isSingleArchive) =>
        MetadataFile(targetPath, isSingleArchive, "runs.jsonl");

    private static string MetadataFile(string targetPath, bool isSingleArchive, string name) =>
        Path.Combine(MetadataDirectory(targetPath, isSingleArchive),
            isSingleArchive ? Path.GetFileName(targetPath) + "." + name : name);
}
