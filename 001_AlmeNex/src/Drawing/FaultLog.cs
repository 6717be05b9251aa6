/*
 * Collects faults from any thread under one lock. Record builds each fault and files it, Start and
 * Total read single values, and Report turns the whole state into JSON. The first start fault is
 * kept apart, so it survives however many later faults push the oldest ones out of the recent
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlmeNex.Bridge;

namespace AlmeNex.Drawing
{
    /// <summary>
    /// The faults seen so far: the first one at start, the most recent others, and how many there were.
    /// </summary>
    public sealed class FaultLog
    {
        public const int Kept = 8;

        /// <summary>
        /// The clock that stamps each fault; it is UTC when the constructor is given none.
        /// </summary>
        private readonly Func<DateTime> now;
        private Fault start;
        private int count;
        private readonly object gate = new object();
        private readonly Queue<Fault> recent = new Queue<Fault>();

        public FaultLog(Func<DateTime> now = null)
        {
            this.now = now ?? (() => DateTime.UtcNow);
        }

        public Fault Start
        {
            get
            {
                lock (gate)
                {
                    return start;
                }
            }
        }

        public int Total
        {
            get
            {
                lock (gate)
                {
                    return count;
                }
            }
        }

        public Fault Record(string stage, Exception error)
        {
            // The fault is built outside the lock, so reading the exception and the clock does not
            // hold up other callers.
            var fault = new Fault(stage, error, now());
            lock (gate)
            {
                // The count includes faults later dropped from the recent list, so Total can be
                // larger than the number of faults Report lists.
                count++;
                // Only the first start fault takes this slot; a second start fault goes to the
                // recent list like any other.
                if (stage == "start" && start == null)
                {
                    start = fault;
                }
                else
                {
                    recent.Enqueue(fault);
                    // At most Kept faults stay, so the ninth one pushes out the oldest.
                    while (recent.Count > Kept)
                        recent.Dequeue();
                }
            }
            return fault;
        }

        /// <summary>The faults as a report, or nothing when there were none.</summary>
        public JsonObject Report()
        {
            lock (gate)
            {
                if (count == 0)
                    return null;
                var report = new JsonObject().Set("count", count);
                if (start != null)
                    report.Set("start", start.ToJson());
                return report.Set("recent", recent.Select(fault => (object)fault.ToJson()).ToList());
            }
        }
    }
}
