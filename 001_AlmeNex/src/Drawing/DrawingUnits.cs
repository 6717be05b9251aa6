using System;
using System.Collections.Generic;
using System.Linq;
using AlmeNex.Bridge;

namespace AlmeNex.Drawing
{
    /// <summary>One unit a drawing can declare as its own.</summary>
    /// <remarks>
    /// The value of a unit in metres is a fixed constant, not a measurement. A survey foot is not an
    /// international foot, which is why both are in the table and <see cref="DrawingUnits.Named"/>
    /// keeps them apart. Names are case-sensitive.
    /// </remarks>
    public sealed class DrawingUnit
    {
        /// <summary>
        /// Internal so that only the fixed table can make a unit.
        /// </summary>
        internal DrawingUnit(int code, string name, string label, double metresPerUnit, bool metric, string length)
        {
            Code = code;
            Name = name;
            Label = label;
            MetresPerUnit = metresPerUnit;
            Metric = metric;
            Length = length;
        }

        /// <summary>The value AutoCAD stores in its "insunits" variable. Zero is "unitless" and answers
        /// <see cref="DrawingUnits.None"/> instead, so it is never a code in the table.</summary>
        public int Code { get; }

        /// <summary>The short name of the unit, as a caller uses it.</summary>
        public string Name { get; }

        /// <summary>The word shown to the user.</summary>
        public string Label { get; }

        /// <summary>Drawing coordinates times this number are metres.</summary>
        public double MetresPerUnit { get; }

        /// <summary>Whether the unit is part of the metric system.</summary>
        public bool Metric { get; }

        /// <summary>The length measure this unit reads naturally in, for display: the imperial
        /// measures stay imperial and the metric ones stay metric.</summary>
        public string Length { get; }
    }

    /// <summary>
    /// The units a drawing can declare, as values rather than as words a caller has to invent.
    /// </summary>
    /// <remarks>
    /// Every entry is a constant: AutoCAD stores drawing coordinates as bare numbers and reports their
    /// unit through the variable "insunits", and each unit carries an absolute conversion to metres.
    /// </remarks>
    public static class DrawingUnits
    {
        /// <summary>The name of the state of a drawing that declares no unit at all. It is the answer
        /// when the variable holds 0, never an entry in <see cref="Table"/>.</summary>
        public const string None = "none";

        /// <summary>The international inch.</summary>
        private const double Inch = 0.0254;

        /// <summary>The international foot, 0.3048 exactly.</summary>
        private const double Foot = 0.3048;

        /// <summary>The United States <i>survey</i> foot, 1200/3937 metres.</summary>
        private const double SurveyFoot = 0.3048006096012192;

        /// <summary>The astronomical unit: 149 597 870 700 metres.</summary>
        private const double AstronomicalUnit = 1.495978707E11;

        /// <summary>
        /// Every unit a drawing can declare, in the order of AutoCAD's "insunits" codes. A caller asks
        /// for a unit <i>by name</i>; the code, the factor and the word are what the name is worth.
        /// </summary>
        public static readonly IReadOnlyList<DrawingUnit> Table = new[]
        {
            new DrawingUnit(1, "in", "Inches", Inch, false, "in"),
            new DrawingUnit(2, "ft", "Feet", Foot, false, "ft"),
            new DrawingUnit(3, "mi", "Miles", 1609.344, false, "ft"),
            new DrawingUnit(4, "mm", "Millimeters", 0.001, true, "mm"),
            new DrawingUnit(5, "cm", "Centimeters", 0.01, true, "cm"),
            new DrawingUnit(6, "m", "Meters", 1.0, true, "m"),
            new DrawingUnit(7, "km", "Kilometers", 1000.0, true, "m"),
            new DrawingUnit(8, "uin", "Microinches", 25.4E-9, false, "in"),
            new DrawingUnit(9, "mil", "Mils", 25.4E-6, false, "in"),
            new DrawingUnit(10, "yd", "Yards", 0.9144000000000001, false, "ft"),
            new DrawingUnit(11, "angstrom", "Angstroms", 1E-10, true, "mm"),
            new DrawingUnit(12, "nm", "Nanometers", 1E-9, true, "mm"),
            new DrawingUnit(13, "um", "Microns", 1E-6, true, "mm"),
            new DrawingUnit(14, "dm", "Decimeters", 0.1, true, "m"),
            new DrawingUnit(15, "dam", "Dekameters", 10.0, true, "m"),
            new DrawingUnit(16, "hm", "Hectometers", 100.0, true, "m"),
            new DrawingUnit(17, "Gm", "Gigameters", 1E9, true, "m"),
            new DrawingUnit(18, "au", "Astronomical Units", AstronomicalUnit, true, "m"),
            new DrawingUnit(19, "ly", "Light Years", 9460730472580800.0, true, "m"),
            new DrawingUnit(20, "pc", "Parsecs", 3.085677581491367E16, true, "m"),
            new DrawingUnit(21, "us-ft", "US Survey Feet", SurveyFoot, false, "ft"),
            new DrawingUnit(22, "us-in", "US Survey Inch", 0.0254000508001016, false, "in"),
            new DrawingUnit(23, "us-yd", "US Survey Yard", 0.9144018288036575, false, "ft"),
            new DrawingUnit(24, "us-mi", "US Survey Mile", 1609.3472186944373, false, "ft"),
        };

        /// <summary>
        /// The units offered for a building drawing: the measures a building is drawn in.
        /// </summary>
        public static readonly IReadOnlyList<string> Offered = new[]
        {
            "mm", "cm", "dm",
            "m", "in", "ft",
        };

        /// <summary>The unit a stored code denotes, or nothing. A code not in the table, and the
        /// "no unit" code zero, both answer nothing: <see cref="UnitState"/> reports those as the
        /// unitless state.</summary>
        public static DrawingUnit Of(int insunits) => Table.FirstOrDefault(unit => unit.Code == insunits);

        /// <summary>The unit with this name, or nothing. The comparison is ordinal: "mm" and "MM" are
        /// different spellings, and only the table's is accepted.</summary>
        public static DrawingUnit Named(string name) => Table.FirstOrDefault(unit => string.Equals(unit.Name, name, StringComparison.Ordinal));

        /// <summary>The stored code of a name — including <c>"none"</c>, whose code is 0 — or nothing.</summary>
        public static int? Code(string name) => name == None ? 0 : Named(name)?.Code;

        /// <summary>Every name a drawing can declare, <c>"none"</c> first.</summary>
        public static IEnumerable<string> Names() => new[] { None }.Concat(Table.Select(unit => unit.Name));

        /// <summary>Paper sizes by name, short side first, in millimetres.</summary>
        private static readonly (string Name, double Short, double Long)[] Papers =
        {
            ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210),
            ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6), ("Tabloid", 279.4, 431.8),
            ("ANSI C", 431.8, 558.8), ("ANSI D", 558.8, 863.6), ("ANSI E", 863.6, 1117.6),
        };

        /// <summary>The name of a paper of this size, turned either way, within a millimetre; nothing
        /// for a size without a name.</summary>
        public static string PaperName(double widthMm, double heightMm)
        {
            double shortSide = Math.Min(widthMm, heightMm);
            double longSide = Math.Max(widthMm, heightMm);
            return Papers.FirstOrDefault(p => Math.Abs(p.Short - shortSide) <= 1 && Math.Abs(p.Long - longSide) <= 1).Name;
        }

        /// <summary>The state of a drawing given its "insunits", "lunits" and "measurement" values.
        /// Pure: a test names the state it wants rather than opening a drawing for one.</summary>
        public static UnitState Describe(int insunits, int lunits, int measurement) =>
            new UnitState(insunits, Of(insunits), lunits, measurement);
    }

    /// <summary>
    /// What a drawing declares about its units: by name, and by its absolute value when it declares
    /// one. An undeclared unit answers the display defaults of the environment, with nothing in it
    /// written.
    /// </summary>
    public sealed class UnitState
    {
        private readonly DrawingUnit unit;

        internal UnitState(int insunits, DrawingUnit unit, int lunits, int measurement)
        {
            this.unit = unit;
            Insunits = insunits;
            Lunits = lunits;

            // Engineering (3) and architectural (4) lengths are shown in feet and inches.
            var feetAndInches = lunits == 3 || lunits == 4;
            // A declared unit decides the system itself; the environment's measurement value is
            // then ignored.
            if (unit != null)
            {
                System = unit.Metric ? "metric" : "imperial";
                // Only inches and feet, survey or international, turn into feet and inches; metres
                // with architectural lunits stay "m".
                Length = feetAndInches && (unit.Code == 1 || unit.Code == 2 || unit.Code == 21 || unit.Code == 22)
                    ? "ft-in"
                    : unit.Length;
            }
            else
            {
                // Nothing declared: the environment's measurement decides the system.
                System = measurement == 0 ? "imperial" : "metric";
                // With no unit, metric shows metres whatever lunits is; imperial shows feet and
                // inches only for lunits 3 or 4, else inches.
                Length = System == "metric" ? "m" : feetAndInches ? "ft-in" : "in";
            }
        }

        /// <summary>The paper the drawing is laid out on, in millimetres; nothing when it names none.</summary>
        public double? PaperWidthMm { get; internal set; }

        /// <summary>See <see cref="PaperWidthMm"/>.</summary>
        public double? PaperHeightMm { get; internal set; }

        /// <summary>The raw "insunits" value — 0 is the unitless state.</summary>
        public int Insunits { get; }

        /// <summary>The raw "lunits" value: 1 scientific, 2 decimal, 3 engineering, 4 architectural and
        /// 5 fractional.</summary>
        public int Lunits { get; }

        /// <summary>Whether the drawing declares a unit — that is, whether its coordinates have an
        /// absolute size.</summary>
        public bool Declared => unit != null;

        /// <summary>The unit itself, for a caller that needs more of it than its name. Nothing when the
        /// drawing declares none.</summary>
        public DrawingUnit Unit => unit;

        /// <summary>The name of the unit: "none", "mm", "ft", and so on.</summary>
        public string Name => unit?.Name ?? DrawingUnits.None;

        /// <summary>How many metres one drawing unit measures, when a unit is declared; null when none
        /// is.</summary>
        public double? MetresPerUnit => unit?.MetresPerUnit;

        /// <summary>The length preferred for display: the declared unit's own measure, or feet and
        /// inches for engineering and architectural lengths.</summary>
        public string Length { get; }

        /// <summary>The system in use: "metric" or "imperial".</summary>
        public string System { get; }

        /// <summary>The square measure that follows <see cref="Length"/>. Nothing when nothing is
        /// declared.</summary>
        public string Area
        {
            get
            {
                if (!Declared) return null;
                switch (Length)
                {
                    case "m": return "m²";
                    case "cm": return "cm²";
                    case "mm": return "mm²";
                    case "in": return "in²";
                    // Every imperial length other than inches ends here, including "ft-in", so
                    // feet and inches give square feet; mi and yd read "ft" already.
                    default: return "ft²";
                }
            }
        }

        /// <summary>The wire form. <c>metersPerUnit</c> is null, not zero, when nothing is
        /// declared.</summary>
        public JsonObject ToJson()
        {
            // SetIfPresent leaves area out when nothing is declared, while metersPerUnit is
            // written as null.
            return new JsonObject().Set("length", Length).SetIfPresent("area", Area).Set("system", System)
                .Set("declared", Declared).Set("unit", Name).Set("insunits", Insunits).Set("metersPerUnit", MetresPerUnit);
        }

        /// <summary>
        /// Every conversion throws when no unit is declared, since undeclared coordinates have no
        /// absolute size.
        /// </summary>
        private double Factor => (unit ?? throw new InvalidOperationException("the drawing names no unit")).MetresPerUnit;

        /// <summary>Converts a measurement in drawing units into metres.</summary>
        public double Metres(double units) => Geometry.Clean(units * Factor);

        /// <summary>Converts an area in drawing units into square metres.</summary>
        public double SquareMetres(double squareUnits) => Geometry.Clean(squareUnits * Factor * Factor);

        /// <summary>Converts a length in metres into drawing units.</summary>
        public double Units(double metres) => metres / Factor;
    }
}
