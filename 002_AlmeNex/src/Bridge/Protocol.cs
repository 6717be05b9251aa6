using System.Collections.Generic;

namespace AlmeNex.Bridge
{
    /// <summary>The names both plug-ins share on the wire.</summary>
    public static class Protocol
    {
        /// <summary>Every command a request may name.</summary>
        public static readonly IReadOnlyList<string> Commands = new[]
        {
            "status", "selection", "elements", "details", "rooms", "types", "views", "show", "image", "apply",
        };

        /// <summary>The neutral categories that elements and types accept, for either host.</summary>
        public static readonly IReadOnlyList<string> Categories = new[]
        {
            "wall", "floor", "ceiling", "roof", "room", "door", "window", "column", "beam", "stair", "railing",
            "opening", "line", "shape", "text", "dimension", "level", "grid", "object", "other",
        };
    }

    /// <summary>What asking the host for a turn came to.</summary>
    public enum RaiseOutcome
    {
        /// <summary>The host took the request for a turn.</summary>
        Accepted,

        /// <summary>A turn was already asked for and is still to come.</summary>
        Pending,

        /// <summary>Nothing went out; the next request asks again.</summary>
        Failed,
    }
}
