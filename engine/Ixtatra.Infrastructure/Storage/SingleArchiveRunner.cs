/*
 * Backs up one source folder into a single ZIP archive, compares a folder with that archive, and
 * extracts it. BackupAsync first builds a baseline of earlier entries, from the manifest entries
 * passed in or else from the archive itself. It then writes every kept source file, in path order,
 * into a temporary archive beside the real one, hashing each entry's content as it streams. The
 * old archive stays open during the write so that an unreadable file can be copied over from it.
 * Only a finished temporary archive replaces the real one. ExtractAsync hands the archive to
 * RestoreCoordinator's full restore.
 */
using System.IO.Hashing;
using ICSharpCode.SharpZipLib.Zip;
using Ixtatra.Core.Comparing;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Filtering;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Resilience;
using Ixtatra.Core.Scanning;
using Ixtatra.Infrastructure.Detection;
using Ixtatra.Infrastructure.Manifest;
using Ixtatra.Infrastructure.Scanning;

namespace Ixtatra.Infrastructure.Storage;

/// <summary>A single-archive target: one ZIP file at the target path, rewritten as a whole by each backup.</summary>
public sealed class SingleArchiveRunner(FileSystemScanner scanner)
{
    /// <summary>
    /// Used for the archive and source file streams and for the copy loop; 81920 bytes is 80 KiB.
    /// </summary>
    private const int BufferSize = 81920;

    /// <summary>Compares the source with the archive's entries.</summary>
    public Task<DiffResult> ComputeDiffAsync(
        string sourceRoot, string archivePath, string? password, ComparisonRule comparison, CancellationToken ct,
        IProgress<DiffProgress>? progress = null, PathFilter? filter = null) =>
        new DiffOrchestrator(scanner, new FileComparer()).ComputeAsync(
            sourceRoot, archivePath, new ArchiveTargetSource(archivePath, password), comparison, ct, progress, null, filter);

    /// <summary>
    /// Writes the archive anew from the source's files (those <paramref name="filter"/> keeps) with the given
    /// compression, AES-256 entries when the mode needs a password. Files that are new or changed against
    /// <paramref name="previousEntries"/> (else against the archive's present entries) count as copied, the others
    /// as skipped; a file that cannot be read keeps its previous copy and is a failure. The archive is replaced only
    /// when the new one is complete.
    /// </summary>
    public async Task<RunReport> BackupAsync(
        BackupProfile profile, TargetSpec spec, PathFilter? filter, string? password, CompressionSettings compression,
        IReadOnlyList<ManifestEntry>? previousEntries, IProgress<FileRunEvent>? events, IProgress<RunProgress>? progress,
        CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        string archivePath = Path.GetFullPath(spec.Path);
        // Null when the format needs no password, and then entries are written unencrypted; a
        // needed but empty password throws here, before anything is written.
        string? aesPassword = StorageProviderFactory.NeededPassword(spec.Encryption, password);
        var tuning = TargetSystemDetector.Resolve(spec);
        // Retries apply only to opening each source file.
        var retry = RetryPolicy.FromTuning(tuning.MaxRetries, tuning.RetryInitialDelayMs);
        var comparer = new FileComparer();

        // Paths differing only in case share one slot, so a later duplicate overwrites an earlier
        // one.
        var previous = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        // A non-null list, even an empty one, stops the archive from being read; with an empty
        // list every file counts as copied.
        if (previousEntries is not null)
            foreach (var e in previousEntries)
                previous[e.RelativePath] = e.ToFileEntry();
        else
            await foreach (var e in new ArchiveTargetSource(archivePath, aesPassword).ListAsync(ct).ConfigureAwait(false))
                previous[e.RelativePath] = e;

        // Only the first source is archived, so the profile must hold at least one.
        string sourceRoot = profile.Sources[0];
        // Drops filtered paths, the archive itself when it lies inside the source, and temp files,
        // including this run's own temp archive; the list is materialized so the totals below are
        // known before writing.
        var files = scanner.Enumerate(sourceRoot, ct)
            .Where(f => filter?.IsExcluded(f.RelativePath) != true
                && !string.Equals(Path.GetFullPath(Path.Combine(sourceRoot, f.RelativePath)), archivePath, StringComparison.OrdinalIgnoreCase)
                && !f.RelativePath.EndsWith(PerFileStorage.TempSuffix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        int copied = 0, skipped = 0, done = 0;
        // The total comes from the scan sizes, while bytes grows only for files read from disk.
        long totalBytes = files.Sum(f => f.Size), bytes = 0;
        var failures = new List<RunFailure>();
        var written = new List<ManifestEntry>();
        // Failures are copied into each report so later additions don't change an earlier
        // snapshot.
        void Report(string? current) => progress?.Report(new RunProgress
        {
            TotalOperations = files.Count, CompletedOperations = done, TotalBytes = totalBytes,
            BytesProcessed = bytes, CurrentRelativePath = current, Failures = [.. failures],
        });

        Directory.CreateDirectory(Path.GetDirectoryName(archivePath)!);
        // The temp sits beside the archive, so the final move stays within one folder.
        string temp = archivePath + PerFileStorage.TempSuffix;
        // Opened with the same password and kept open until just before the move, as the source of
        // fallback copies.
        ZipFile? old = File.Exists(archivePath) ? PerFileStorage.OpenZip(archivePath, aesPassword) : null;
        try
        {
            // FileMode.Create truncates a leftover temp; IsStreamOwner is false, so the zip stream
            // finishes without closing the file stream, which its own using closes.
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.Asynchronous))
            using (var zip = new ZipOutputStream(output) { IsStreamOwner = false })
            {
                bool store = compression.Algorithm == CompressionAlgorithm.Store;
                // Store sets no level; the entry's method below is Stored instead.
                if (!store) zip.SetLevel(compression.EffectiveLevel);
                if (aesPassword is not null) zip.Password = aesPassword;

                foreach (var file in files)
                {
                    // Cancelling between files throws into the finally, which deletes the temp and
                    // leaves the old archive as it was.
                    ct.ThrowIfCancellationRequested();
                    string path = file.RelativePath;
                    events?.Report(new FileRunEvent(path, FileRunState.InProgress));
                    Report(path);
                    // Relative paths use '/' and are turned into the platform's separator.
                    string full = Path.Combine(sourceRoot, path.Replace('/', Path.DirectorySeparatorChar));

                    Stream? input = null;
                    FileEntry current = file;
                    string? error = null;
                    try
                    {
                        input = await retry.ExecuteAsync(_ => Task.FromResult<Stream>(new FileStream(
                            full, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous)), ct).ConfigureAwait(false);
                        // The write time is read again after opening, not taken from the scan.
                        current = file with { LastWriteTimeUtc = new DateTimeOffset(File.GetLastWriteTimeUtc(full), TimeSpan.Zero) };
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Only these two exception types are caught; any other aborts the whole
                        // backup.
                        error = ex.Message;
                        // The previous copy stays in the archive rather than being lost with the old file.
                        var kept = old?.GetEntry(path);
                        if (kept is not null)
                        {
                            input = old!.GetInputStream(kept);
                            // The fallback entry takes the baseline's size and time when the
                            // baseline has the path, else the scan's.
                            current = previous.TryGetValue(path, out var p) ? p : file;
                        }
                    }

                    // With no stream, because the file is unreadable and has no old copy, the path
                    // is left out of the new archive.
                    if (input is not null)
                    {
                        await using (input)
                        {
                            // ZIP entry times are local, so the UTC write time is converted; a key
                            // size of 0 means no AES.
                            zip.PutNextEntry(new ZipEntry(ZipEntry.CleanName(path))
                            {
                                DateTime = current.LastWriteTimeUtc.LocalDateTime,
                                CompressionMethod = store ? CompressionMethod.Stored : CompressionMethod.Deflated,
                                AESKeySize = aesPassword is null ? 0 : 256,
                            });
                            var hash = new XxHash128();
                            long length = await ContentHasher.CopyAsync(input, zip, hash, BufferSize, null, ct).ConfigureAwait(false);
                            // Bytes copied from the old archive are not counted as processed.
                            if (error is null) bytes += length;
                            zip.CloseEntry();
                            // A fallback copy is recorded in the manifest too, with its kept time.
                            written.Add(new ManifestEntry(path, length, current.LastWriteTimeUtc.UtcDateTime,
                                ContentHash: ContentHasher.ToHex(hash), Algorithm: compression.Algorithm, Level: compression.EffectiveLevel));
                        }
                    }

                    // Every file counts as done, failed ones included.
                    done++;
                    if (error is not null)
                    {
                        // The operation kind is Encrypt when entries are encrypted, Copy
                        // otherwise.
                        failures.Add(new RunFailure(path, error, aesPassword is null ? FileOperationKind.Copy : FileOperationKind.Encrypt));
                        events?.Report(new FileRunEvent(path, FileRunState.Failed, error));
                    }
                    else if (previous.TryGetValue(path, out var before) && comparer.Compare(current, before, profile.Comparison) == DiffKind.Identical)
                    {
                        // Identical to the baseline under the profile's comparison rule; a file
                        // missing from the baseline goes to copied.
                        skipped++;
                        events?.Report(new FileRunEvent(path, FileRunState.Skipped));
                    }
                    else
                    {
                        copied++;
                        events?.Report(new FileRunEvent(path, FileRunState.Completed));
                    }
                    Report(path);
                }
                // Writes the central directory; without it the archive would be unreadable.
                zip.Finish();
            }

            // The old archive is closed before the move overwrites its file, and nulled so the
            // finally does not close it again.
            old?.Close();
            old = null;
            File.Move(temp, archivePath, overwrite: true);
        }
        finally
        {
            old?.Close();
            // After a successful move the temp no longer exists, and deleting a missing file does
            // not throw; after a failure this removes the partial archive.
            File.Delete(temp);
        }

        // Restored is not set, since a backup restores nothing.
        return new RunReport
        {
            Copied = copied, Skipped = skipped, Failures = failures, Total = files.Count,
            TotalBytes = totalBytes, ProcessedBytes = bytes, StartedUtc = started, FinishedUtc = DateTime.UtcNow,
            WrittenEntries = written,
        };
    }

    /// <summary>Extracts every file of the archive into <paramref name="destinationRoot"/>, keeping the files' times.</summary>
    public async Task<RunReport> ExtractAsync(
        string archivePath, string? password, string destinationRoot, IProgress<RunProgress>? progress, CancellationToken ct)
    {
        // An empty password is treated as none.
        var source = new ArchiveTargetSource(archivePath, string.IsNullOrEmpty(password) ? null : password);
        var sink = new StorageProviderFactory().CreateSourceSinkForRestore(destinationRoot, BufferSize);
        // Runs one restore per processor, with a retry policy built from zero retries and zero
        // delay.
        return await new RestoreCoordinator(scanner).RunAsync(archivePath, source, sink, Environment.ProcessorCount, progress,
            ct, RetryPolicy.FromTuning(0, 0)).ConfigureAwait(false);
    }
}
