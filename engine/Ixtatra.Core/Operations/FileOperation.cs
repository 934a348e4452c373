using Ixtatra.Core.Scanning;

namespace Ixtatra.Core.Operations;

/// <summary>The operation planned for one diff item.</summary>
public sealed record FileOperation(FileOperationKind Kind, DiffItem Item);
