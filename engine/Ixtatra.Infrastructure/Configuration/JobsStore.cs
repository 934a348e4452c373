using Ixtatra.Core.Configuration;

namespace Ixtatra.Infrastructure.Configuration;

/// <summary>The jobs file. Specs hold no passwords, so none is ever written.</summary>
public sealed class JobsStore(string path)
{
    /// <summary>The saved jobs; none when the file doesn't exist yet.</summary>
    public async Task<JobCollection> LoadAsync(CancellationToken ct = default) =>
        File.Exists(path) ? await ImportAsync(path, ct).ConfigureAwait(false) : new JobCollection();

    public Task SaveAsync(JobCollection jobs, CancellationToken ct = default) => ExportAsync(jobs, path, ct);

    public Task ExportAsync(JobCollection jobs, string file, CancellationToken ct) => JsonFiles.WriteAsync(file, jobs, ct);

    public async Task<JobCollection> ImportAsync(string file, CancellationToken ct) =>
        await JsonFiles.ReadAsync<JobCollection>(file, ct).ConfigureAwait(false) ?? new JobCollection();
}
