using System.Collections.Generic;
using AlmeNex.Bridge;

namespace AlmeNex.Revit
{
    /// <summary>
    /// The project's display units in short names, in the shape the AutoCAD side gives its units
    /// (length, area, system).
    /// </summary>
    internal sealed class UnitNames
    {
        // Revit's unit identifiers by their core name, as the wire spells them.
        private static readonly Dictionary<string, string> Short = new Dictionary<string, string>
        {
            ["millimeters"] = "mm", ["centimeters"] = "cm", ["decimeters"] = "dm", ["meters"] = "m",
            ["metersCentimeters"] = "m", ["feet"] = "ft", ["inches"] = "in", ["feetFractionalInches"] = "ft-in",
            ["fractionalInches"] = "in", ["squareMillimeters"] = "mm²", ["squareCentimeters"] = "cm²",
            ["squareMeters"] = "m²", ["squareFeet"] = "ft²", ["squareInches"] = "in²",
        };

        private UnitNames(string length, string area, bool imperial)
        {
            Length = length;
            Area = area;
            System = imperial ? "imperial" : "metric";
        }

        internal string Length { get; }
        internal string Area { get; }
        internal string System { get; }

        /// <summary>The display units from the project's length and area unit identifiers.</summary>
        internal static UnitNames From(string lengthUnitTypeId, string areaUnitTypeId, bool imperial)
        {
            return new UnitNames(Name(lengthUnitTypeId), Name(areaUnitTypeId), imperial);
        }

        /// <summary>
        /// The core of a unit identifier, "autodesk.unit.unit:millimeters-1.0.1" giving
        /// "millimeters"; an identifier of another form is given back as it is.
        /// </summary>
        internal static string Core(string unitTypeId)
        {
            if (string.IsNullOrEmpty(unitTypeId)) return unitTypeId;
            int colon = unitTypeId.LastIndexOf(':');
            string core = colon >= 0 ? unitTypeId.Substring(colon + 1) : unitTypeId;
            int dash = core.LastIndexOf('-');
            return dash > 0 ? core.Substring(0, dash) : core;
        }

        private static string Name(string unitTypeId)
        {
            string core = Core(unitTypeId);
            return core != null && Short.TryGetValue(core, out var name) ? name : core;
        }

        internal JsonObject ToJson()
        {
            return new JsonObject().Set("length", Length).Set("area", Area).Set("system", System);
        }
    }
}
