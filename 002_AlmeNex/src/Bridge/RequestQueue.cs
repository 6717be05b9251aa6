using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace AlmeNex.Bridge
{
    // One request handed to the program, with the handoff between the one who is waiting for the
    // answer and the one holding the program: cancellation happens while the request is still
    // pending and means there is nothing to undo; once something has started the outcome is
    // whatever the code gives.
    public sealed class QueuedRequest
    {
        /// <summary>
        /// State only moves away from Pending, to either Running or Cancelled, once; both TryStart
        /// and TryCancel use compare-and-swap, so only one of them can ever win.
        /// </summary>
        internal const int Pending = 0, Running = 1, Cancelled = 2;

        private readonly long deadline;
        private int state;

        internal QueuedRequest(string command, JsonObject parameters, int timeoutMs)
        {
            Command = command;
            Params = parameters;
            // The deadline is kept in Stopwatch ticks, so changes to the wall clock do not affect
            // it. Example: 30000 ms at a frequency of 10,000,000 adds 300,000,000 ticks.
            deadline = Stopwatch.GetTimestamp()
                + (long)(timeoutMs * (double)Stopwatch.Frequency / 1000.0);
            Decided = new ManualResetEventSlim();
            Done = new ManualResetEventSlim();
        }

        // Set when the request has either started or been thrown away, so that whoever is waiting
        // does not decide anything before the program has decided something.
        internal ManualResetEventSlim Decided { get; }

        internal ManualResetEventSlim Done { get; }

        public string Command { get; }
        public JsonObject Params { get; }

        internal JsonObject Response { get; set; }

        internal int State
        {
            get { return Volatile.Read(ref state); }
        }

        internal bool Expired
        {
            get { return Stopwatch.GetTimestamp() >= deadline; }
        }

        internal int RemainingMs
        {
            get
            {
                long left = deadline - Stopwatch.GetTimestamp();
                return left <= 0
                    ? 0
                    : (int)Math.Min(int.MaxValue, Math.Ceiling(left * 1000.0 / Stopwatch.Frequency));
            }
        }

        internal bool TryStart()
        {
            return Interlocked.CompareExchange(ref state, Running, Pending) == Pending;
        }

        internal bool TryCancel()
        {
            return Interlocked.CompareExchange(ref state, Cancelled, Pending) == Pending;
        }
    }

    /// <summary>The waiting room in front of the single thread that owns the program.</summary>
    /// <remarks>
    /// Requests can come from several tasks at the same time. Each one is handed through a
    /// queue and the program is triggered for each, so that there is no wait between one request
    /// and the next. Triggers go unanswered while a dialog is open or a command is running; those
    /// that happen during that period count the same as a single one once the waiting finishes,
    /// and so a trigger is re-raised every few hundred milliseconds while there is still
    /// something waiting.
    /// </remarks>
    public sealed class RequestQueue
    {
        private readonly System.Func<RaiseOutcome> raise;
        private readonly ConcurrentQueue<QueuedRequest> items = new ConcurrentQueue<QueuedRequest>();
        private int raised;
        private int raiseCount;
        private volatile bool closed;

        public RequestQueue(System.Func<RaiseOutcome> raise)
        {
            this.raise = raise;
        }

        public int RaiseCount
        {
            get { return Volatile.Read(ref raiseCount); }
        }

        /// <summary>Hands in one request and waits for whoever answers.</summary>
        public JsonObject Submit(string command, JsonObject parameters, int timeoutMs)
        {
            if (closed)
            {
                return Busy();
            }
            var item = new QueuedRequest(command, parameters, timeoutMs);
            items.Enqueue(item);
            EnsureRaised();

            while (true)
            {
                int left = item.RemainingMs;
                // The wait is cut into pieces of at most ReraiseMs so that the trigger can be
                // raised again while the program is not reacting to it. Closing the queue also
                // ends the wait.
                if (left <= 0 || item.Decided.Wait(Math.Min(left, ReraiseMs)) || closed)
                {
                    break;
                }
                EnsureRaised();
            }

            // If cancelling fails and the state is not Cancelled, Drain has already started the
            // request; the caller then has to wait for its real outcome, because the change may
            // already be in progress.
            if (item.TryCancel() || item.State == QueuedRequest.Cancelled)
            {
                return Busy();
            }

            // Done is always set in Drain's finally block once TryStart has won, so this wait has
            // no timeout and cannot hang after a successful start.
            item.Done.Wait();
            return item.Response
                ?? Envelope.Error("FAILED", "no answer", null);
        }

        /// <summary>To be called once per program stop; hands on what is waiting there and then.</summary>
        public int Drain(System.Func<string, JsonObject, JsonObject> execute)
        {
            // The trigger that led here has been used up; the next request or re-raise sends a new one.
            Volatile.Write(ref raised, 0);

            int count = 0;
            QueuedRequest item;
            while (items.TryDequeue(out item))
            {
                if (item.Expired || closed)
                {
                    // TryCancel can lose here only to a caller that cancelled first; in both cases
                    // Decided must be set so that the waiter wakes.
                    item.TryCancel();
                    item.Decided.Set();
                    continue;
                }
                // This fails when the waiter has already cancelled the request after a timeout;
                // the item is skipped without running.
                if (!item.TryStart())
                {
                    item.Decided.Set();
                    continue;
                }
                // Decided is set after TryStart has won, so a waiter that wakes sees Running and
                // goes on to wait for Done.
                item.Decided.Set();
                try
                {
                    item.Response = execute(item.Command, item.Params);
                }
                catch (BridgeException error)
                {
                    item.Response = Envelope.Error(error);
                }
                catch (Exception error)
                {
                    // Any other exception becomes FAILED, so one failing request cannot stop the
                    // others in this drain pass.
                    item.Response = Envelope.Error("FAILED", error.Message);
                }
                finally
                {
                    item.Done.Set();
                }
                count++;
            }
            return count;
        }

        /// <summary>Lets everyone waiting know that the program will not be dealing with anything else.</summary>
        public void Close()
        {
            // Closed is set before the queue is emptied, so a Submit that checks the flag
            // afterwards returns BUSY at once. An item enqueued in between is still released by
            // its own wait loop, which checks the flag.
            closed = true;
            QueuedRequest item;
            while (items.TryDequeue(out item))
            {
                item.TryCancel();
                item.Decided.Set();
            }
        }

        private void EnsureRaised()
        {
            // Only one trigger is outstanding at a time; other callers rely on that one until
            // Drain or a failure clears the flag.
            if (Interlocked.CompareExchange(ref raised, 1, 0) != 0)
            {
                return;
            }
            RaiseOutcome outcome;
            try
            {
                // The counter also counts attempts that end up failing.
                Interlocked.Increment(ref raiseCount);
                outcome = raise();
            }
            catch (Exception)
            {
                outcome = RaiseOutcome.Failed;
            }
            if (outcome == RaiseOutcome.Failed)
            {
                // Nothing went out; the next request gets the chance to send a new one.
                Volatile.Write(ref raised, 0);
            }
        }

        private static JsonObject Busy()
        {
            return Envelope.Error("BUSY", "the program did not take the request in time (an open dialog or a running command); nothing happened");
        }

        private const int ReraiseMs = 500;
    }
}
