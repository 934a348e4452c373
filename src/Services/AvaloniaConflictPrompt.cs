using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Ixtatra.Core.Conflicts;
using Ixtatra.Core.Scanning;
using Ixtatra.App.Views;

namespace Ixtatra.App.Services;

/// <summary>
/// Shows <see cref="ConflictDialog"/> per conflicting file with an
/// "apply to all remaining" checkbox that short-circuits subsequent prompts.
/// </summary>
public sealed class AvaloniaConflictPrompt : IConflictPrompt
{
    private readonly Func<Window?> _ownerProvider;
    private ConflictDecision? _stickyDecision;
    private int _resolvedCount;
    private int _totalCount;

    public AvaloniaConflictPrompt(Func<Window?> ownerProvider)
    {
        _ownerProvider = ownerProvider;
    }

    public void BeginRun(int totalConflicts)
    {
        _stickyDecision = null;
        _resolvedCount = 0;
        _totalCount = totalConflicts;
    }

    public async Task<ConflictDecision> AskAsync(DiffItem item, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (_stickyDecision is { } sticky)
        {
            _resolvedCount++;
            return sticky;
        }

        var index = ++_resolvedCount;
        var total = _totalCount;
        var owner = _ownerProvider();

        if (owner is null)
        {
            // No owner window (e.g. headless / not yet shown) — fall back to
            // keeping the destination, which is the non-destructive choice.
            return ConflictDecision.UseTarget;
        }

        var result = await Dispatcher.UIThread.InvokeAsync(
            async () => await ConflictDialog.ShowAsync(owner, item, index, total));

        if (result is null)
        {
            return ConflictDecision.Cancel;
        }

        var (decision, applyToAll) = result.Value;
        if (applyToAll)
        {
            _stickyDecision = decision;
        }

        return decision;
    }
}
