// Stand-in for Revit's units API (not the real RevitAPI): identifiers, the project's format
// units and conversions from Revit's internal units (feet, square and cubic feet, radians).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Slope { get; } = new ForgeTypeId("autodesk.spec.aec:slope-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId SquareFeet { get; } = new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicFeet { get; } = new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId SlopeDegrees { get; } = new ForgeTypeId("autodesk.unit.unit:slopeDegrees-1.0.1");
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.unit.unit:general-1.0.1");
    }

    public partial class FormatOptions
    {
        private readonly ForgeTypeId unit;
        internal FormatOptions(ForgeTypeId unit) { this.unit = unit; }
        public ForgeTypeId GetUnitTypeId() => unit;
    }

    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, ForgeTypeId> formats = new Dictionary<ForgeTypeId, ForgeTypeId>();

        public Units(UnitSystem system)
        {
            bool metric = system == UnitSystem.Metric;
            formats[SpecTypeId.Length] = metric ? UnitTypeId.Millimeters : UnitTypeId.Feet;
            formats[SpecTypeId.Area] = metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet;
            formats[SpecTypeId.Volume] = metric ? UnitTypeId.CubicMeters : UnitTypeId.CubicFeet;
            formats[SpecTypeId.Angle] = UnitTypeId.Degrees;
            formats[SpecTypeId.Slope] = UnitTypeId.SlopeDegrees;
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
            => new FormatOptions(formats.TryGetValue(specTypeId, out var unit) ? unit : UnitTypeId.General);
    }

    public static partial class UnitUtils
    {
        // One internal unit in the given unit, and the power of the length it measures.
        private static readonly Dictionary<ForgeTypeId, double> PerInternal = new Dictionary<ForgeTypeId, double>
        {
            [UnitTypeId.Feet] = 1, [UnitTypeId.Meters] = 0.3048, [UnitTypeId.Millimeters] = 304.8,
            [UnitTypeId.SquareFeet] = 1, [UnitTypeId.SquareMeters] = 0.3048 * 0.3048,
            [UnitTypeId.CubicFeet] = 1, [UnitTypeId.CubicMeters] = 0.3048 * 0.3048 * 0.3048,
            [UnitTypeId.Radians] = 1, [UnitTypeId.Degrees] = 180 / Math.PI, [UnitTypeId.General] = 1,
        };

        /// <summary>
        /// Only these six specs count as measurable here. Revit treats many more specs as
        /// measurable, such as mass or electrical ones.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId)
            => specTypeId == SpecTypeId.Length || specTypeId == SpecTypeId.Area || specTypeId == SpecTypeId.Volume
               || specTypeId == SpecTypeId.Angle || specTypeId == SpecTypeId.Slope || specTypeId == SpecTypeId.Number;

        /// <summary>
        /// Only the units in the table and slope degrees convert here, and any other unit throws.
        /// Revit converts every unit of a measurable spec.
        /// </summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            // A slope is kept as rise over run.
            if (unitTypeId == UnitTypeId.SlopeDegrees) return Math.Atan(value) * 180 / Math.PI;
            return value * Factor(unitTypeId);
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            if (unitTypeId == UnitTypeId.SlopeDegrees) return Math.Tan(value * Math.PI / 180);
            return value / Factor(unitTypeId);
        }

        private static double Factor(ForgeTypeId unit)
            => PerInternal.TryGetValue(unit, out var factor) ? factor
               : throw new Exceptions.ArgumentException("unitTypeId is not a unit this converter knows.");
    }

    public static partial class LabelUtils
    {
        private static readonly Dictionary<ForgeTypeId, string> Labels = new Dictionary<ForgeTypeId, string>
        {
            [UnitTypeId.Feet] = "Feet", [UnitTypeId.Meters] = "Meters", [UnitTypeId.Millimeters] = "Millimeters",
            [UnitTypeId.SquareFeet] = "Square feet", [UnitTypeId.SquareMeters] = "Square meters",
            [UnitTypeId.CubicFeet] = "Cubic feet", [UnitTypeId.CubicMeters] = "Cubic meters",
            [UnitTypeId.Degrees] = "Degrees", [UnitTypeId.SlopeDegrees] = "Slope degrees",
        };

        /// <summary>
        /// Only the listed units have labels here, so radians, for one, throws. Revit gives a label
        /// for every measurable unit.
        /// </summary>
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
            => Labels.TryGetValue(unitTypeId, out var label) ? label
               : throw new Exceptions.ArgumentException("unitTypeId is not a measurable unit.");
    }
}
