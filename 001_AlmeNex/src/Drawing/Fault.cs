/*
 * Captures one exception as a fixed record of stage, type name, message, a shortened trace and a
 * time, which can later become a refusal for waiting requests or JSON for a report. The
 * constructor reads everything it needs from the exception once, so the record does not depend on
 * the exception afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlmeNex.Bridge;

namespace AlmeNex.Drawing
{
    /// <summary>One failure in the host: where it happened, what it was and a short trace.</summary>
    public sealed class Fault
    {
        /// <summary>
        /// The number of frames kept after the type line: with the check in TraceOf, a trace has at
        /// most nine entries, the type and eight frames.
        /// </summary>
        private const int Frames = 8;

        public Fault(string stage, Exception error, DateTime at)
        {
            Stage = stage;
            Type = error.GetType().FullName ?? error.GetType().Name;
            // An aggregate's own message says little, so each inner exception contributes "Type:
            // message", and these are joined by "; ".
            Message = error is AggregateException aggregate
                ? string.Join("; ", aggregate.InnerExceptions.Select(inner => inner.GetType().Name + ": " + inner.Message))
                : error.Message;
            Trace = TraceOf(error);
            At = at;
        }

        public string Stage { get; }

        public string Type { get; }

        public string Message { get; }

        public IReadOnlyList<string> Trace { get; }

        public DateTime At { get; }

        /// <summary>The exception's type and its first frames, without file names.</summary>
        public static List<string> TraceOf(Exception error)
        {
            var trace = new List<string> { error.GetType().FullName ?? error.GetType().Name };
            foreach (var frame in (error.StackTrace ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (trace.Count > Frames)
                    break;
                var line = frame.Trim();
                // A frame with a source location reads "at Method in path:line n", so cutting at "
                // in " keeps the method and drops the path; a frame without one is kept whole.
                var pathStart = line.IndexOf(" in ", StringComparison.Ordinal);
                trace.Add(pathStart > 0 ? line.Substring(0, pathStart) : line);
            }
            return trace;
        }

        /// <summary>The answer given to a request that could not be run because of this fault.</summary>
        public BridgeException Refusal()
        {
            var text = Stage == "start"
                ? "AlmeNex could not start in the program"
                : "AlmeNex could not run the request in the program's idle time";
            return new BridgeException("FAILED", text + ": " + Type + ": " + Message, Trace);
        }

        internal JsonObject ToJson()
        {
            // The "o" format writes the time in round-trip ISO 8601 form, the same in every
            // culture.
            return new JsonObject().Set("stage", Stage).Set("type", Type).Set("message", Message)
                .Set("at", At.ToString("o", CultureInfo.InvariantCulture)).Set("trace", Trace.Cast<object>().ToList());
        }
    }
}
