namespace Ixtatra.Core.Operations;

/// <summary>What a run does with one file.</summary>
public enum FileOperationKind
{
    /// <summary>Copy a file the target lacks.</summary>
    Copy,
    /// <summary>Overwrite the target's copy with the source's.</summary>
    Update,
    /// <summary>Write a file into an encrypted container (reported by failures only).</summary>
    Encrypt,
    /// <summary>Leave the file alone.</summary>
    Skip,
    /// <summary>An unresolved conflict the user must decide.</summary>
    AskUser,
    /// <summary>Copy the target's file back into the source.</summary>
    RestoreToSource,
    /// <summary>Remove the target's file for good.</summary>
    Delete,
    /// <summary>Move the target's file into the target's recycle bin.</summary>
    RecycleBin,
}
