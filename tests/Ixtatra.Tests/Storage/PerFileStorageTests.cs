/*
 * Checks per-file targets, where each source file becomes its own target file. The theory writes
 * one large and one small text under several encryption and compression combinations. It reads
 * both back through a target source, checking sizes, timestamps, content and order, then restores
 * one file into a plain folder and compares content hashes. The second test checks that an AES
 * target read with a wrong password, or with none, fails with a specific exception type.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Core.History;

namespace Ixtatra.Tests.Storage;

public sealed class PerFileStorageTests : StorageTestBase
{
    [Theory]
    [InlineData(EncryptionMode.None, null, CompressionAlgorithm.Store)]
    [InlineData(EncryptionMode.ZipNoPassword, null, CompressionAlgorithm.Store)]
    [InlineData(EncryptionMode.ZipNoPassword, null, CompressionAlgorithm.Deflate)]
    [InlineData(EncryptionMode.ZipPerFileAes256, "secret", CompressionAlgorithm.Store)]
    [InlineData(EncryptionMode.ZipPerFileAes256, "secret", CompressionAlgorithm.Deflate)]
    public async Task WriteThenRead_GivesSameBytesAndTimes_AndRestoresIntoAFolder(EncryptionMode mode, string? password, CompressionAlgorithm algorithm)
    {
        var enc = Enc(mode);
        var sink = Factory.CreateTargetSink(Target, enc, password, 64 * 1024, new CompressionSettings(algorithm, 6));
        // "line of text " has 13 characters, so 20,000 repeats give 260,000 ASCII characters. That
        // is far more than the 64 KiB buffer, and the byte count equals big.Length.
        string big = string.Concat(Enumerable.Repeat("line of text ", 20_000));
        var written = await WriteAsync(sink, "docs/a.txt", big, Time1);
        await WriteAsync(sink, "b.txt", "bee", Time2);
        // A stray file in the metadata folder must not be listed; the check at the listing sees
        // exactly two entries.
        Directory.CreateDirectory(TargetMetadataPaths.MetadataDirectory(Target, false));
        await File.WriteAllTextAsync(Path.Combine(TargetMetadataPaths.MetadataDirectory(Target, false), "x.json"), "{}", Ct);

        Assert.True(File.Exists(sink.MapTargetPath("docs/a.txt")));
        // Only mode None keeps the plain name; the zip-based modes add the ".zip" extension from
        // Enc.
        Assert.Equal(mode != EncryptionMode.None, sink.MapTargetPath("docs/a.txt").EndsWith(".txt.zip"));
        // Only the AES case must hide the text; an unencrypted zip may hold it readable.
        if (password is not null)
            Assert.DoesNotContain("line of text", await File.ReadAllTextAsync(sink.MapTargetPath("docs/a.txt"), Ct));

        var source = Factory.CreateTargetSource(Target, enc, password);
        var entries = await ListAsync(source);
        // ListAsync sorts ordinally, so "b.txt" comes first and index 1 is the large file.
        Assert.Equal(["b.txt", "docs/a.txt"], entries.Select(e => e.RelativePath));
        Assert.Equal(big.Length, entries[1].Size);
        Assert.Equal(big.Length, written.Bytes);
        Assert.Equal(Time1, entries[1].LastWriteTimeUtc);
        Assert.Equal(Time2, entries[0].LastWriteTimeUtc);
        Assert.Equal(big, await ReadTextAsync(source, "docs/a.txt"));

        var restore = Factory.CreateSourceSinkForRestore(Path.Combine(Dir, "restore"), 4096);
        await using (var content = await source.OpenReadAsync(source.MapPhysicalPath("docs/a.txt"), Ct))
        {
            var restored = await restore.WriteAsync(content, "docs/a.txt", Time1, null, Ct);
            // The hash from the backup write matches the hash from the restore write in every
            // mode, so both hash the plain content, not the archive bytes.
            Assert.Equal(written.ContentHash, restored.ContentHash);
        }
        string restoredPath = Path.Combine(Dir, "restore", "docs", "a.txt");
        Assert.Equal(big, await File.ReadAllTextAsync(restoredPath, Ct));
        Assert.Equal(Time1.UtcDateTime, File.GetLastWriteTimeUtc(restoredPath));
        // Exactly one file lands in the restore folder, with no metadata or temporary files left
        // beside it.
        Assert.Single(Directory.GetFiles(Path.Combine(Dir, "restore"), "*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("wrong")]
    [InlineData(null)]
    public async Task AesTarget_ReadWithWrongOrNoPassword_FailsClearly(string? badPassword)
    {
        // The ".zaes" extension is reused below so the plain-zip source looks for the same file.
        var enc = Enc(EncryptionMode.ZipPerFileAes256, ".zaes");
        await WriteAsync(Factory.CreateTargetSink(Target, enc, "right", 4096, new CompressionSettings(CompressionAlgorithm.Deflate, 6)),
            "a.txt", "content", Time1);

        if (badPassword is null)
        {
            // AES mode with a null password is rejected when the source is built, before any read.
            Assert.Throws<InvalidOperationException>(() => Factory.CreateTargetSource(Target, enc, null));
            // Treating the AES archive as a plain zip passes construction, but reading it then
            // fails with InvalidDataException.
            var asPlainZip = Factory.CreateTargetSource(Target, Enc(EncryptionMode.ZipNoPassword, ".zaes"), null);
            await Assert.ThrowsAsync<InvalidDataException>(() => ReadTextAsync(asPlainZip, "a.txt"));
            return;
        }
        var source = Factory.CreateTargetSource(Target, enc, badPassword);
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => ReadTextAsync(source, "a.txt"));
        Assert.Contains("password", ex.Message);
    }
}
