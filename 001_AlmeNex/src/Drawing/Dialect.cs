using System.Collections.Generic;
using System.Linq;
using AlmeNex.Bridge;

namespace AlmeNex.Drawing {
    /// <summary>The host's name for the parameters, and the body vocabulary of a drawing set.</summary>
    public static class Dialect {
        public const string BridgeVersion = "1.0.0";
        public const string Product = "autocad";
        public const string ProcessName = "acad";

        /// <summary>The one document name when a host has documents with no path of their own.</summary>
        public const string DrawingId = "drawing";
        /// <summary>The name of the model space layout.</summary>
        public const string ModelSpace = "Model";

        /// <summary>
        /// These operations carry lengths, so they need a declared unit to place metres.
        /// </summary>
        public static bool NeedsLengths(string op) =>
            op == "createLine" || op == "createRegion" || op == "createText"
            || op == "createDimension" || op == "createObject"
            || op == "move" || op == "copy" || op == "rotate";

        /// <summary>The protocol's commands, rooms aside.</summary>
        public static readonly IReadOnlyList<string> Commands =
            Protocol.Commands.Where(c => c != "rooms").ToList();
        /// <summary>
        /// The operations a drawing set may hold; the building steps below are a separate list.
        /// </summary>
        public static readonly IReadOnlyList<string> Operations = new[] {
            "createLayer", "createLine", "createRegion", "createText", "createDimension", "createObject",
            "setParameters", "move", "rotate", "copy", "delete"
        };
        public static readonly IReadOnlyList<string> ModelSteps = new[] {
            "createWall", "createFloor", "createCeiling", "createRoof", "createRoom", "createDoor",
            "createWindow", "createColumn", "createBeam", "createStair", "createLevel", "setType"
        };
        public static readonly IReadOnlyList<string> Categories = new[] { "line", "shape", "text", "dimension", "object", "other" };
        public static readonly IReadOnlyList<string> TypeCategories = new[] { "object", "text", "dimension", "shape", "layer" };
        /// <summary>The parameter names this host exposes (contract `parameters`), BIM ones aside.</summary>
        public static readonly IReadOnlyList<string> Parameters = new[] {
            "layer", "color", "linetype", "text", "height", "rotation", "scale", "closed"
        };

        public const string AttributePrefix = "attribute.";
        public const string PropertyPrefix = "property.";
        public const string UnitParameter = "unit";
    }
}
