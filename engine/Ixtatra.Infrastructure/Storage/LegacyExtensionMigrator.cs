/*
 * Finds files under a target folder whose first bytes mark a ZIP or 7z archive but whose name
 * lacks the chosen extension, and renames the ZIPs to that extension. ProbeAsync and
 * RenameAllAsync each scan the folder afresh through FindCandidates, which tags every candidate
 * with a problem message or with null. ProbeAsync only counts the candidates, while RenameAllAsync
 * moves those without a problem.
 */
using Ixtatra.Core.History;
using Ixtatra.Infrastructure.Scanning;

namespace Ixtatra.Infrastructure.Storage;

/// <summary>
/// Finds the per-file archives of a target stored under another extension than the chosen one (e.g. <c>.zip</c> beside
/// <c>.zaes</c>) and renames them. A file is safe to rename only when it opens as the mode's archive: one ZIP entry,
/// encrypted and readable with the password when one is given, unencrypted otherwise.
/// </summary>
public sealed class LegacyExtensionMigrator(string targetFolder, string extension, string? password)
{
    private static readonly byte[] ZipSignature = [0x50, 0x4B, 0x03, 0x04];
    private static readonly byte[] SevenZipSignature = [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C];
    /// <summary>
    /// An extension given without its dot gets one, so "zaes" and ".zaes" both give ".zaes".
    /// </summary>
    private readonly string _extension = extension.StartsWith('.') ? extension : "." + extension;

    public Task<LegacyProbeResult> ProbeAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var candidates = FindCandidates(ct);
        var counts = candidates.GroupBy(c => c.Extension, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // AllRenameSafe is true when no candidate has a problem. This includes the case where none
        // are found, in which HasAny is false.
        return new LegacyProbeResult(candidates.Count, counts, candidates.All(c => c.Problem is null));
    }, ct);

    public Task<LegacyRenameResult> RenameAllAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        int renamed = 0;
        var failures = new List<string>();
        foreach (var c in FindCandidates(ct))
        {
            ct.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(targetFolder, c.Path);
            // The found extension is cut off and the chosen one added: "a/b.pdf.zip" with ".zaes"
            // becomes "a/b.pdf.zaes".
            string dest = c.Path[..^c.Extension.Length] + _extension;
            try
            {
                // A candidate with a problem, or one whose new name is already taken, is recorded
                // as a failure rather than moved. Only IO, access and data errors are caught, so
                // any other error ends the run.
                if (c.Problem is not null) throw new InvalidDataException(c.Problem);
                if (File.Exists(dest)) throw new IOException($"'{Path.GetFileName(dest)}' already exists.");
                File.Move(c.Path, dest);
                renamed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                failures.Add(relative + ": " + ex.Message);
            }
        }
        return new LegacyRenameResult(renamed, failures);
    }, ct);

    private List<(string Path, string Extension, string? Problem)> FindCandidates(CancellationToken ct)
    {
        var found = new List<(string, string, string?)>();
        foreach (var file in new FileSystemScanner().Enumerate(targetFolder, ct))
        {
            // Metadata files and files already ending in the chosen extension are skipped, and so
            // are files with no extension at all.
            if (TargetMetadataPaths.IsMetadata(file.RelativePath)
                || file.RelativePath.EndsWith(_extension, StringComparison.OrdinalIgnoreCase)) continue;
            string path = Path.Combine(targetFolder, file.RelativePath);
            string ext = Path.GetExtension(path);
            if (ext.Length == 0) continue;
            var head = ReadHead(path);
            // 7z files are listed but always flagged, ZIP files get their problem from
            // CheckArchive, and any other file is ignored.
            if (head.AsSpan().StartsWith(SevenZipSignature))
                found.Add((path, ext, "A 7z archive cannot be used by this mode."));
            else if (head.AsSpan().StartsWith(ZipSignature))
                found.Add((path, ext, CheckArchive(path)));
        }
        return found;
    }

    /// <summary>Null when the archive opens as the mode's archive; else why not.</summary>
    private string? CheckArchive(string path)
    {
        try
        {
            using var zip = PerFileStorage.OpenZip(path, password);
            var entry = PerFileStorage.SingleEntry(zip, path);
            // The entry must be encrypted exactly when a password is given.
            if (entry.IsCrypted != password is not null)
                return entry.IsCrypted ? "The archive is encrypted." : "The archive is not encrypted.";
            if (password is not null)
            {
                using var input = zip.GetInputStream(entry);
                // Reading one byte makes the entry actually be decrypted, so a wrong password
                // throws here and its message becomes the problem.
                input.ReadByte();
            }
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ex.Message;
        }
    }

    private static byte[] ReadHead(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[6];
            // Returns at most six bytes: fewer for a short file, and none when the file cannot be
            // opened. A short head matches neither signature.
            return head[..fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false)];
        }
        catch (IOException) { return []; }
    }
}

/// <summary>Files of the per-file mode under other extensions, by extension; rename is safe only when all open.</summary>
public sealed record LegacyProbeResult(int TotalFiles, IReadOnlyDictionary<string, int> CountsByExtension, bool AllRenameSafe)
{
    public bool HasAny => TotalFiles > 0;
}

public sealed record LegacyRenameResult(int Renamed, IReadOnlyList<string> Failures);
