using Ixtatra.App.Localization;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Operations;

namespace Ixtatra.App.ViewModels;

/// <summary>
/// An unrecoverable per-file failure as shown in the run's failure summary:
/// the file, the operation that failed, and the cause.
/// </summary>
public sealed class FailureItemViewModel
{
    public FailureItemViewModel(RunFailure failure)
    {
        RelativePath = failure.RelativePath;
        Message = failure.Message;
        OperationLabel = Describe(failure.Kind);
    }

    public string RelativePath { get; }

    /// <summary>Copy / Encrypt / Delete / Recycle — which operation gave up.</summary>
    public string OperationLabel { get; }

    public string Message { get; }

    private static string Describe(FileOperationKind kind) => kind switch
    {
        FileOperationKind.Copy => Strings.Get("FailureOp_Copy"),
        FileOperationKind.Encrypt => Strings.Get("FailureOp_Encrypt"),
        FileOperationKind.Skip => Strings.Get("FailureOp_Skip"),
        FileOperationKind.AskUser => Strings.Get("FailureOp_AskUser"),
        FileOperationKind.RestoreToSource => Strings.Get("FailureOp_Restore"),
        FileOperationKind.Delete => Strings.Get("FailureOp_Delete"),
        FileOperationKind.RecycleBin => Strings.Get("FailureOp_Recycle"),
        _ => kind.ToString(),
    };
}
