using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SottoVox
{
    /// <summary>
    /// Delivers the completed clauses of a dictation session from one place.
    ///
    /// What this guarantees while a paste is in progress:
    /// <list type="bullet">
    /// <item>A moment of silence no longer waits for the previous paste to be decoded and typed.</item>
    /// <item>Two clauses are never delivered at the same time, so their order is exactly the
    /// order they were cut in.</item>
    /// </list>
    /// Decoding runs on one background thread. The UI thread only lends itself to the small
    /// pieces of work that must own it: updating the badge and delivering the text.
    /// </summary>
    public sealed class ClausePaster : IDisposable
    {
        /// <summary>
        /// The window is captured when the clause is cut, so text goes where the speaker was, even
        /// if focus moved during decoding.
        /// </summary>
        private sealed record Piece(byte[] Pcm, IntPtr WindowAtCut, int Number);

        private readonly object _sync = new();
        private readonly Queue<Piece> _queue = new();
        private readonly Control _ui;
        private readonly Func<byte[], string> _decode;
        private readonly Func<string, IntPtr, int, DeliveryOutcome> _deliver;
        private readonly Action<string> _stage;
        private Thread? _worker;
        private TaskCompletionSource? _idle;
        private bool _closed;
        private int _enqueued;
        private int _pasted;
        private int _held;

        /// <param name="ui">A control on the UI thread; work on it is marshalled there.</param>
        /// <param name="decode">Runs on the background thread; returns the clause's text.</param>
        /// <param name="deliver">
        /// Runs on the UI thread. Receives the clause's text, the window that had focus when the
        /// clause was cut, and that clause's number.
        /// </param>
        /// <param name="stage">Runs on the UI thread; the badge's wording while a clause is typed.</param>
        public ClausePaster(Control ui, Func<byte[], string> decode, Func<string, IntPtr, int, DeliveryOutcome> deliver,
            Action<string> stage)
        {
            _ui = ui;
            _decode = decode;
            _deliver = deliver;
            _stage = stage;
        }

        /// <summary>Clauses handed over this session.</summary>
        public int EnqueuedCount { get { lock (_sync) return _enqueued; } }
        /// <summary>Clauses whose text reached the app.</summary>
        public int PastedCount { get { lock (_sync) return _pasted; } }
        /// <summary>Clauses whose text was not typed — to the clipboard, lost, or inconclusive.</summary>
        public int HeldCount { get { lock (_sync) return _held; } }

        public bool IsBusy { get { lock (_sync) return _worker != null; } }

        /// <summary>
        /// Queue a clause. Returns its number, or 0 when the session is already closed.
        /// </summary>
        public int Enqueue(byte[] pcm, IntPtr windowAtCut)
        {
            if (pcm == null || pcm.Length == 0) return 0;
            lock (_sync)
            {
                if (_closed)
                {
                    Log.Warn("A clause arrived after the session was closed; it was ignored.");
                    return 0;
                }
                _enqueued++;
                var number = _enqueued;
                _queue.Enqueue(new Piece(pcm, windowAtCut, number));
                // A new clause clears a completed idle signal so a later DrainAsync waits for it as
                // well; one still pending is kept, and is signalled once this clause is done too.
                if (_idle is { Task.IsCompleted: true }) _idle = null;
                // At most one worker exists at a time; that single thread is what keeps delivery
                // in cut order.
                if (_worker == null)
                {
                    _worker = new Thread(Run) { IsBackground = true, Name = "SottoVox clause worker" };
                    _worker.Start();
                }
                return number;
            }
        }

        /// <summary>
        /// No more clauses will come. Anything queued still finishes; <see cref="DrainAsync"/>
        /// completes when it has.
        /// </summary>
        public void Close()
        {
            // Closing only refuses new clauses; the worker keeps running until the queue is empty.
            lock (_sync) _closed = true;
        }

        public Task DrainAsync()
        {
            lock (_sync)
            {
                // With no worker, nothing is pending and the drain completes at once.
                if (_worker == null) return Task.CompletedTask;
                // Continuations run asynchronously so awaiting code does not run on the worker
                // thread while it completes the task.
                _idle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return _idle.Task;
            }
        }

        public void Dispose() => Close();

        private void Run()
        {
            while (true)
            {
                Piece? piece;
                lock (_sync)
                {
                    if (_queue.Count == 0)
                    {
                        // The worker clears itself and signals idle in the same lock as Enqueue,
                        // so a clause cannot slip in unnoticed between the empty check and exit.
                        _worker = null;
                        _idle?.TrySetResult();
                        break;
                    }
                    piece = _queue.Dequeue();
                }

                // Decoding runs on this thread so the dictate chord stays usable, so its cost is
                // measured here rather than using the UI loop's clock: this thread's two seconds is
                // a different fact from the UI thread stalling for two seconds.
                var decodeStarted = DateTime.UtcNow.Ticks;
                string text;
                try
                {
                    // The stage update blocks the worker until the UI thread has shown it, so the
                    // badge names this clause before decoding begins.
                    OnUi(() => _stage.Invoke($"Typing clause {piece.Number}"));
                    text = _decode(piece.Pcm);
                }
                catch (Exception ex)
                {
                    // A failed decode must not take the clauses after it with it. Count it and carry on.
                    Log.Error($"Clause {piece.Number} could not be decoded; the remaining clauses keep their order", ex);
                    lock (_sync) _held++;
                    continue;
                }
                var decodeSeconds = (DateTime.UtcNow.Ticks - decodeStarted) / (double)TimeSpan.TicksPerSecond;

                // Empty or whitespace text counts as neither pasted nor held.
                if (string.IsNullOrWhiteSpace(text))
                {
                    Log.Info($"Clause {piece.Number}: no text ({piece.Pcm.Length / 32000.0:F2} s, {decodeSeconds:F2} s decode); nothing to paste.");
                    continue;
                }

                // Held is the default so a delivery that throws, or a UI that cannot be reached,
                // is counted as held.
                var outcome = DeliveryOutcome.Held;
                try { OnUi(() => outcome = _deliver(text, piece.WindowAtCut, piece.Number)); }
                catch (Exception ex) { Log.Error($"Clause {piece.Number} was decoded but could not be delivered", ex); }
                lock (_sync)
                {
                    // Only Pasted counts as pasted; every other outcome is held.
                    if (outcome == DeliveryOutcome.Pasted) _pasted++;
                    else _held++;
                }
                Log.Info($"Clause {piece.Number}: {text.Length} chars, {decodeSeconds:F2} s decode, {outcome}.");
            }
        }

        private void OnUi(Action action)
        {
            try
            {
                // When the control is gone or has no handle yet, the action is skipped silently
                // and the caller keeps its default outcome.
                if (_ui.IsDisposed || !_ui.IsHandleCreated) return;
                // Invoke is synchronous, so the worker waits for delivery to finish before taking
                // the next clause.
                _ui.Invoke(action);
            }
            catch (Exception ex) { Log.Warn("The clause worker could not reach the UI thread: " + ex.Message); }
        }
    }
}
