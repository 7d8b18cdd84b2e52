using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorroRen.Services;

/// <summary>
/// Ordered log of completions within one download transaction. Waiters ask for the
/// n-th completion and are woken whenever a completion is reported or the log is
/// finished. The log is never trimmed.
/// </summary>
public sealed class FileGate
{
    private readonly List<(string Path, GateOutcome Outcome)> _completions = new();
    private readonly object _lock = new();
    private bool _finished;
    private TaskCompletionSource _signal =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Record one completion and wake waiters. Ignored after <see cref="Finish"/>
    /// (post-transaction stragglers are harmless).</summary>
    public void Report(string path, GateOutcome outcome)
    {
        lock (_lock)
        {
            if (_finished) return;
            _completions.Add((path, outcome));
            Wake();
        }
    }

    /// <summary>The transaction has ended: release every waiter with "no such completion" (null).</summary>
    public void Finish()
    {
        lock (_lock)
        {
            _finished = true;
            Wake();
        }
    }

    private void Wake()
    {
        // The swap happens under the lock, so a waiter that read the old task before this line is
        // still woken by it; completing outside the swap order would let a waiter miss a report.
        var cur = _signal;
        // RunContinuationsAsynchronously keeps awaiting code from running inline while the caller
        // still holds the lock.
        _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        cur.TrySetResult();
    }

    /// <summary>
    /// The <paramref name="index"/>-th completion, awaited. Returns NULL when the log
    /// was finished with no completion at that index; throws when cancellation fires.
    /// </summary>
    public async Task<(string Path, GateOutcome Outcome)?> CompletionAtAsync(int index, CancellationToken ct)
    {
        while (true)
        {
            Task wait;
            lock (_lock)
            {
                // Completions are never removed, so any index already reported stays answerable,
                // even after Finish.
                if (index < _completions.Count) return _completions[index];   // outcome → caller branches
                if (_finished) return null;                                   // no such completion
                // The task is captured under the lock, so a report landing after this check
                // completes this exact task rather than a later one.
                wait = _signal.Task;
            }

            using var reg = ct.Register(static () => { });
            // WaitAsync returns on a wake and throws when cancellation fires; it releases its
            // registration on the token either way, so repeated wakes leave nothing behind.
            await wait.WaitAsync(ct).ConfigureAwait(false);
            // A wake loops back to re-check the log, since the wake may be for an earlier index.
        }
    }
}
