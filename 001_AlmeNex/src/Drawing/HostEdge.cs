using System;
using System.Collections.Generic;
using AlmeNex.Bridge;

namespace AlmeNex.Drawing
{
    /// <summary>
    /// The places where the host calls in: no exception leaves them, each is recorded instead.
    /// </summary>
    public static class HostEdge
    {
        /// <summary>Runs one idle turn. On a fault, the optional settling work is tried and every
        /// waiting request is refused with the fault.</summary>
        public static Fault Idle(Action turn, RequestQueue queue, FaultLog faults, Action settle = null)
        {
            // No exception may return to the host from an idle turn.
            try
            {
                turn();
                return null;
            }
            catch (Exception error)
            {
                var fault = faults.Record("idle", error);
                // Settling runs before the queue is refused, and its own failure is recorded
                // rather than stopping the refusal.
                if (settle != null)
                    Attempt(settle, "idle", faults);
                Refuse(queue, fault, faults);
                return fault;
            }
        }

        private static void Refuse(RequestQueue queue, Fault fault, FaultLog faults)
        {
            try
            {
                // Each waiting request is answered with the fault as its error instead of being
                // run.
                queue.Drain((_, __) => throw fault.Refusal());
            }
            catch (Exception error)
            {
                // A failure while refusing is logged as another idle fault and not thrown.
                faults.Record("idle", error);
            }
        }

        /// <summary>Starts; when starting fails, the stop work is tried so nothing is left half done.</summary>
        public static bool Start(Action start, Action stop, FaultLog faults)
        {
            try
            {
                start();
                return true;
            }
            catch (Exception error)
            {
                faults.Record("start", error);
                // The stop work runs on a failed start; its failure is recorded under "stop",
                // leaving the start fault in place.
                Attempt(stop, "stop", faults);
                return false;
            }
        }

        /// <summary>Runs every step even when one fails, and answers how many failed.</summary>
        public static int CleanUp(FaultLog faults, params Action[] steps)
        {
            var errors = new List<Exception>();
            foreach (var step in steps)
            {
                try
                {
                    step();
                }
                catch (Exception error)
                {
                    errors.Add(error);
                }
            }
            // Several failures are recorded as one AggregateException, so they add one to the
            // count, not one each.
            if (errors.Count > 0)
                faults.Record("stop", errors.Count == 1 ? errors[0] : new AggregateException(errors));
            return errors.Count;
        }

        private static void Attempt(Action work, string stage, FaultLog faults)
        {
            try
            {
                work();
            }
            catch (Exception error)
            {
                faults.Record(stage, error);
            }
        }
    }
}
