/*
 * Pairs each configuration enum value with display text in immutable records, and begins the main
 * view-model, a partial class that also serves as a row exclusion menu.
 */
using Ixtatra.Core.Configuration;

namespace Ixtatra.App.ViewModels;

public sealed record DiffSummary(string Kind, int Count);

public sealed class TargetUnreachableException : System.Exception
{
    /// <summary>
    /// Passes the underlying failure on as InnerException so its cause is kept.
    /// </summary>
    public TargetUnreachableException(string message, System.Exception inner) : base(message, inner) { }
}

public sealed record ComparisonModeOption(ComparisonMode Kind, string Label, string Description);
public sealed record ConflictPolicyOption(ConflictPolicy Kind, string Label, string Description);
public sealed record EncryptionModeOption(EncryptionMode Kind, string Label, string Description);
public sealed record CompressionAlgorithmOption(CompressionAlgorithm Kind, string Label, string Description);
public sealed record TargetSystemTypeOption(TargetSystemType Kind, string Label, string Description);

public partial class MainWindowViewModel : ViewModelBase, IDisposable, IRowExclusionMenu
{
    /// <summary>
    /// Explicit values pin each scope's number, from File at 0 to Pattern at 3.
    /// </summary>
    private enum ExclusionScope
    {
        File = 0,
        Folder = 1,
        Parent = 2,
        Pattern = 3,
    }
}
