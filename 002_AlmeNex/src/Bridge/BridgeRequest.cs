/*
 * Turns a raw request body into a command, a parameter object and a wait time, and refuses
 * anything malformed with an error whose code says why. Parse decodes strict UTF-8, removes a
 * leading byte-order mark and parses the JSON. It then checks the command against
 * Protocol.Commands, then params, then timeoutMs, in that order, so the first problem found is the
 * one reported.
 */
using System;
using System.Linq;
using System.Text;

namespace AlmeNex.Bridge
{
    /// <summary>The request: a command, parameters and how long the caller waits for a program to answer.</summary>
    public sealed class BridgeRequest
    {
        /// <summary>UTF-8, failing on invalid byte sequences (no silent replacement).</summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public BridgeRequest(string command, JsonObject parameters, int timeoutMs)
        {
            Command = command;
            Params = parameters;
            TimeoutMs = timeoutMs;
        }

        public string Command { get; }
        public JsonObject Params { get; }
        public int TimeoutMs { get; }

        public static BridgeRequest Parse(byte[] body)
        {
            string json;
            try
            {
                // A decoding failure surfaces as an ArgumentException and is reported as
                // INVALID_PARAMS, so replacement characters never reach the parser.
                json = StrictUtf8.GetString(body);
            }
            catch (ArgumentException)
            {
                throw BridgeException.Invalid("the body is not UTF-8");
            }
            // Only a single byte-order mark at the very start is removed, since it decodes to
            // U+FEFF.
            if (json.Length > 0 && json[0] == '\uFEFF')
            {
                json = json.Substring(1);
            }

            object parsed;
            try
            {
                parsed = JsonReader.Parse(json);
            }
            catch (JsonException error)
            {
                throw BridgeException.Invalid(error.Message);
            }
            var root = parsed as JsonObject;
            if (!(parsed is JsonObject))
            {
                throw BridgeException.Invalid("the body must be a JSON object");
            }

            string command = root["command"] as string;
            // A missing command, a command that is not a string and an empty string all give the
            // same error.
            if (command == null || command.Length == 0)
            {
                throw BridgeException.Invalid("command must be a string");
            }
            if (!Protocol.Commands.Contains(command))
            {
                // The echoed name passes through Shorten, so a very long unknown command does not
                // bloat the error.
                throw new BridgeException("UNKNOWN_COMMAND", "unknown command '" + Shorten(command) + "'");
            }

            JsonObject parameters;
            object raw;
            // An absent params key and an explicit null both give an empty parameter object.
            if (!root.TryGet("params", out raw) || raw == null)
            {
                parameters = new JsonObject();
            }
            else if (raw is JsonObject)
            {
                parameters = (JsonObject)raw;
            }
            else
            {
                throw BridgeException.Invalid("params must be an object");
            }

            int timeoutMs = 30000;
            object limit;
            if (root.TryGet("timeoutMs", out limit) && limit != null)
            {
                // A value that is not a number, such as a string or true, becomes -1, so it fails
                // the same check as 0 and negative numbers.
                double value = limit is double ? (double)limit : -1;
                if (value <= 0)
                {
                    throw BridgeException.Invalid("timeoutMs must be a positive number");
                }
                // The wait is capped at 600000 ms and fractions round up. For example, 1500.2
                // gives 1501, 900000 gives 600000, and an omitted value keeps 30000.
                timeoutMs = value >= 600000 ? 600000 : (int)Math.Ceiling(value);
            }

            return new BridgeRequest(command, parameters, timeoutMs);
        }

        private static string Shorten(string text)
        {
            // Keeps 57 characters and adds "...", so the result is at most 60 characters. A
            // 100-character name becomes 60 characters.
            return text.Length > 60 ? text.Substring(0, 57) + "..." : text;
        }
    }
}
