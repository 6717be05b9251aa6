/*
 * Holds the error a request answers with: a code, a message and a list of details. Invalid and
 * NotFound build the two common codes, and ForStep returns a copy marked with the batch step where
 * the error arose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlmeNex.Bridge
{
    /// <summary>The error a request answers with.</summary>
    public sealed class BridgeException : Exception
    {
        public BridgeException(string code, string message, IEnumerable<string> details = null)
            : base(message)
        {
            Code = code;
            // The details are copied into a new list, so later changes to the caller's sequence do
            // not show through. A null sequence gives an empty list.
            Details = details != null ? details.ToList() : new List<string>();
        }

        public string Code { get; }
        public IReadOnlyList<string> Details { get; }

        public static BridgeException Invalid(string message)
        {
            return new BridgeException("INVALID_PARAMS", message);
        }

        public static BridgeException NotFound(string message, IEnumerable<string> details = null)
        {
            return new BridgeException("NOT_FOUND", message, details);
        }

        /// <summary>A copy of the error that says at which step of a batch it happened.</summary>
        public BridgeException ForStep(int step)
        {
            string prefix = "step " + step.ToString(CultureInfo.InvariantCulture) + ": ";
            // The prefix is added only when it is missing, so calling ForStep twice for step 3
            // still gives "step 3: text" and not "step 3: step 3: text".
            Func<string, string> add = text => text.StartsWith(prefix, StringComparison.Ordinal) ? text : prefix + text;

            string message = add(Message);
            // The prefixed message becomes the first detail and duplicates are dropped. For step
            // 2, message "x" with details ["x", "y"] gives details ["step 2: x", "step 2: y"].
            var merged = new List<string> { message };
            foreach (string detail in Details.Select(add))
            {
                if (!merged.Contains(detail))
                {
                    merged.Add(detail);
                }
            }

            return new BridgeException(Code, message, merged);
        }
    }
}
