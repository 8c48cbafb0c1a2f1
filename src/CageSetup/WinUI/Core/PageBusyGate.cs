using System;
using System.Threading;
using System.Threading.Tasks;

namespace CageSetup.WinUI.Core;

/// <summary>
/// The single-flight discipline a page shares: one refresh at a time, one
/// operation at a time, and cancellation only while something is actually
/// running - never an idle stray into the next operation's token.
/// </summary>
public sealed class PageBusyGate
{
    /// <summary>
    /// These fields have no locking, so the gate is meant to be used from one thread, the page's UI
    /// thread.
    /// </summary>
    private bool _busy;
    private CancellationTokenSource? _cts;
    private int _refreshSeq;

    public bool IsBusy => _busy;

    /// <summary>
    /// A refresh may run when nothing else is, or when forced.
    /// </summary>
    public bool MayRefresh(bool force) => !_busy || force;

    /// <summary>
    /// The generation a refresh claims. Only the refresh holding the newest
    /// generation may commit to the page; anything older is stale.
    /// </summary>
    public int BeginRefresh() => ++_refreshSeq;

    /// <summary>
    /// A refresh that captured seq must check this before applying its results.
    /// </summary>
    public bool IsStale(int seq) => seq != _refreshSeq;

    /// <summary>
    /// Runs an operation under the gate: refuses while busy, owns the token,
    /// reports cancellation, and releases after the work settles. Callers
    /// decide the follow from afterRelease, which runs unless the action
    /// threw - a cancelled run still settles.
    /// </summary>
    public async Task RunBusyAsync(
        Func<CancellationToken, Task> action,
        Action? afterRelease = null)
    {
        // A second call while busy is dropped silently, and afterRelease is not run for it.
        if (_busy)
        {
            return;
        }
        _busy = true;
        _cts = new CancellationTokenSource();
        try
        {
            // Stay on the captured context so the finally block and afterRelease run on the
            // calling thread.
            await action(_cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is logged and swallowed. Any other exception skips afterRelease and
            // propagates once the gate is released.
            PipelineLog.Report("Cancelled.");
        }
        finally
        {
            _busy = false;
            // The source is disposed and cleared here, so a later Cancel has nothing to act on and
            // cannot reach the next run.
            _cts?.Dispose();
            _cts = null;
        }
        afterRelease?.Invoke();
    }

    /// <summary>The running operation's token, for work already bound to it.</summary>
    public CancellationToken? Token => _cts?.Token;

    public void Cancel() => _cts?.Cancel();
}
