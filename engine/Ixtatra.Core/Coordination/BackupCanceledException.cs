namespace Ixtatra.Core.Coordination;

/// <summary>A run was canceled; <see cref="PartialReport"/> holds what was done until then.</summary>
public sealed class BackupCanceledException(RunReport partialReport, CancellationToken token = default)
    : OperationCanceledException("The run was canceled.", token)
{
    public RunReport PartialReport { get; } = partialReport;
}
