/*
 * Builds the two answer shapes as JsonObject values: success with a result, and failure with a
 * code, a message and optional details. The BridgeException overload reuses the exception's code,
 * message and details.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AlmeNex.Bridge
{
    /// <summary>The answer: {"ok": true, "result": …} or {"ok": false, "error": …}.</summary>
    public static class Envelope
    {
        public static JsonObject Ok(object result)
        {
            return new JsonObject().Set("ok", true).Set("result", result);
        }

        public static JsonObject Error(string code, string message, IEnumerable<string> details = null)
        {
            var error = new JsonObject().Set("code", code).Set("message", message);
            var items = details != null ? details.ToList() : null;
            // The details key is left out when the list is null or empty, so it appears only when
            // it holds something.
            if (items != null && items.Count > 0)
            {
                error.Set("details", items.Cast<object>().ToList());
            }
            return new JsonObject().Set("ok", false).Set("error", error);
        }

        public static JsonObject Error(BridgeException error)
        {
            return Error(error.Code, error.Message, error.Details);
        }
    }
}
