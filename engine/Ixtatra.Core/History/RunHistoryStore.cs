/*
 * Keeps a run log as JSON Lines: AppendAsync serializes one record, with enum names as text, and
 * appends it as one line while holding a process-wide lock. LoadAsync reads the lines back in file
 * order and skips blank or malformed ones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixtatra.Core.History;

/// <summary>A target's run history: one JSON line per run, appended.</summary>
public sealed class RunHistoryStore(string historyFilePath)
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Because this is static, appends are serialized across every instance in this process, not
    /// just the instances for one file.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public async Task AppendAsync(RunRecord record, CancellationToken ct)
    {
        // Creating the folder first lets the first append to a new target succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(historyFilePath))!);
        string line = JsonSerializer.Serialize(record, Json) + "\n";
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try { await File.AppendAllTextAsync(historyFilePath, line, ct).ConfigureAwait(false); }
        finally { Gate.Release(); }
    }

    /// <summary>All records, oldest first; a missing file gives none and unreadable lines are skipped.</summary>
    public async Task<IReadOnlyList<RunRecord>> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(historyFilePath)) return [];
        var lines = await File.ReadAllLinesAsync(historyFilePath, ct).ConfigureAwait(false);
        var records = new List<RunRecord>(lines.Length);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                // A line holding the JSON literal null deserializes to null and is dropped, like a
                // malformed line.
                if (JsonSerializer.Deserialize<RunRecord>(line, Json) is { } r) records.Add(r);
            }
            catch (JsonException) { }
        }
        return records;
    }
}
