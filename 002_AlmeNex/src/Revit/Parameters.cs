using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AlmeNex.Bridge;
using Autodesk.Revit.DB;
using UnitUtils = Autodesk.Revit.DB.UnitUtils;

namespace AlmeNex.Revit;

/// <summary>
/// Parameters everywhere, and in one shape.
///
/// Revit keeps four storage types; this program keeps one: a name, a value, how
/// it prints and whether it can be written. A length is metres, an id is the id
/// of the thing it points at, and a missing value is <c>null</c> and not a zero,
/// so a wrong «0» is never taken for a value. Writing one back takes the same
/// names.
/// </summary>
internal static class Parameters
{
    // A built-in name is its name, and that name does not change between Revits,
    // so it is a valid way to pick a parameter of another language.
    private static readonly Regex BuiltInName =
        new Regex(@"^[A-Z][A-Z0-9_]{2,}\z", RegexOptions.CultureInvariant);

    /// <summary>The specification of a parameter, or <c>null</c> when Revit can not say.</summary>
    internal static ForgeTypeId Spec(Parameter parameter)
    {
        // A null Definition gives a null spec without throwing.
        try
        {
            return parameter.Definition?.GetDataType();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // The parameter is still there; only the specification could not
            // be read.
            return null;
        }
    }

    private static bool IsYesNo(Parameter parameter)
    {
        var spec = Spec(parameter);
        // A null spec is never a yes/no, so such an integer reads as a number.
        return spec != null && spec == SpecTypeId.Boolean.YesNo;
    }

    /// <summary>The unit a length / area / volume parameter reads and takes.</summary>
    private static UnitChoice UnitOf(Document document, Parameter parameter)
    {
        var spec = Spec(parameter);
        // Any null from here means the raw internal value is read and written unconverted.
        if (spec == null || string.IsNullOrEmpty(spec.TypeId)) return null;
        if (!Measurable(spec)) return null;

        // The usual cases first, in fixed units, whatever the project's
        // formatting happens to say.
        if (spec == SpecTypeId.Length) return new UnitChoice(UnitTypeId.Meters, "m");
        if (spec == SpecTypeId.Area) return new UnitChoice(UnitTypeId.SquareMeters, "m²");
        if (spec == SpecTypeId.Volume) return new UnitChoice(UnitTypeId.CubicMeters, "m³");
        if (spec == SpecTypeId.Angle) return new UnitChoice(UnitTypeId.Degrees, "°");
        if (spec == SpecTypeId.Slope) return new UnitChoice(UnitTypeId.SlopeDegrees, "°");

        // Other measurable specs follow the project's own format units, so the reply's "unit"
        // label must be read for them.
        var unit = document.GetUnits().GetFormatOptions(spec).GetUnitTypeId();
        string label;
        try
        {
            label = LabelUtils.GetLabelForUnit(unit);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Revit has no label for this unit; the label is made from its
            // identifier instead.
            label = UnitNames.Core(unit.TypeId);
        }

        return new UnitChoice(unit, label);
    }

    /// <summary>Whether a specification is measured in units.</summary>
    private static bool Measurable(ForgeTypeId spec)
    {
        return UnitUtils.IsMeasurableSpec(spec);
    }

    /// <summary>A value in the unit its reply names, or <c>null</c> where Revit holds none.</summary>
    internal static object Value(Document document, Parameter parameter)
    {
        switch (parameter.StorageType)
        {
            case StorageType.Double:
                if (!parameter.HasValue) return null;
                var number = parameter.AsDouble();
                // NaN and infinity are reported as null, keeping every non-null number a finite
                // one.
                if (double.IsNaN(number) || double.IsInfinity(number)) return null;
                var unit = UnitOf(document, parameter);
                return unit == null
                    ? number
                    : Geometry.Clean(UnitUtils.ConvertFromInternalUnits(number, unit.Unit));

            case StorageType.Integer:
                if (!parameter.HasValue) return null;
                // A yes/no comes back as a boolean; any non-zero integer counts as true.
                return IsYesNo(parameter) ? (object)(parameter.AsInteger() != 0) : parameter.AsInteger();

            case StorageType.String:
                return parameter.AsString();

            case StorageType.ElementId:
                var id = parameter.AsElementId();
                if (!Ids.Valid(id)) return null;
                // An element that is no longer there still has an id, and an
                // id is better than a null.
                var element = document.GetElement(id);
                // A live target is reported by its UniqueId; a dangling one falls back to the
                // numeric id value.
                return element?.UniqueId ?? (object)Ids.Value(id);

            default:
                return null;
        }
    }

    /// <summary>A parameter as one object.</summary>
    internal static JsonObject Read(Document document, Parameter parameter)
    {
        string display;
        try
        {
            // Display text can throw for some parameters; a null display then does not stop the
            // rest of the object from being read.
            display = parameter.StorageType == StorageType.String
                ? parameter.AsString()
                : parameter.AsValueString();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            display = null;
        }

        var unit = parameter.StorageType == StorageType.Double ? UnitOf(document, parameter) : null;
        var builtIn = (parameter.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;

        var reply = new JsonObject()
            .Set("name", parameter.Definition?.Name ?? "")
            .Set("value", Value(document, parameter))
            .Set("display", display)
            .Set("unit", unit?.Label)
            .Set("readOnly", parameter.IsReadOnly)
            .Set("builtIn", builtIn == BuiltInParameter.INVALID ? null : builtIn.ToString())
            .Set("storage", parameter.StorageType.ToString());

        // Only shared parameters carry a GUID, so the key is absent otherwise rather than null.
        if (parameter.IsShared) reply.Set("guid", parameter.GUID.ToString());
        return reply;
    }

    /// <summary>Every parameter an element has, sorted by name, as they are read.</summary>
    internal static List<object> All(Document document, Element element)
    {
        var parameters = new List<Parameter>();
        foreach (Parameter p in element.Parameters)
        {
            // Parameters with no definition are dropped, as the sort below needs a name.
            if (p?.Definition != null) parameters.Add(p);
        }

        return parameters
            .OrderBy(p => p.Definition.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => (object)Read(document, p))
            .ToList();
    }

    /// <summary>
    /// One parameter, be it a built-in one, an instance one, a type one or a
    /// shared one. The built-in name is an alias Revit keeps and is not
    /// guaranteed to read for every category; when it does not, there is
    /// nothing better to set, and the language does not change that.
    /// </summary>
    internal static Parameter Find(Element element, string name, string where)
    {
        // A localized name that matches several parameters is refused; the built-in name is then
        // the way to tell them apart.
        var named = element.GetParameters(name);
        if (named.Count == 1) return named[0];
        if (named.Count > 1)
        {
            throw BridgeException.NotFound(
                string.Format("{0}: {1} parameters are named '{2}'; give the built-in name instead",
                    where, named.Count, name),
                named.Select(p => p.Definition?.Name));
        }

        // The pattern keeps numeric strings and ordinary names out of Enum.TryParse, which would
        // accept a number as any enum value; IsDefined then rejects undefined members.
        if (BuiltInName.IsMatch(name)
            && Enum.TryParse(name, false, out BuiltInParameter builtIn)
            && Enum.IsDefined(typeof(BuiltInParameter), builtIn))
        {
            var parameter = element.get_Parameter(builtIn);
            if (parameter != null) return parameter;
        }

        throw BridgeException.NotFound(where + ": the element has no parameter '" + name + "'");
    }

    // === writing ========================================================

    /// <summary>
    /// A new value, checked against what the parameter stores. A number is
    /// taken in the unit the parameter reads; a yes/no takes true or false.
    /// </summary>
    internal static void Write(Document document, Parameter parameter, object value, string where)
    {
        var name = parameter.Definition?.Name ?? "?";
        // Read-only is checked before the value, so a read-only parameter reports that and not a
        // type mismatch.
        if (parameter.IsReadOnly) throw new BridgeException("READ_ONLY", where + ": parameter '" + name + "' is read-only");

        bool accepted;
        switch (parameter.StorageType)
        {
            case StorageType.Double:
                // Numbers arrive as double only; an integer-typed boxed value is refused here.
                if (!(value is double amount)) throw BridgeException.Invalid(where + ": parameter '" + name + "' needs a number");
                var unit = UnitOf(document, parameter);
                // The number is taken in the same unit Value reports, e.g. 3.0 for a Length means
                // 3 m, about 9.84 ft internally.
                accepted = parameter.Set(unit == null ? amount : UnitUtils.ConvertToInternalUnits(amount, unit.Unit));
                break;

            case StorageType.Integer:
                int whole;
                // Booleans are only taken by yes/no parameters; a yes/no also accepts a whole
                // number such as 0 or 1.
                if (value is bool yes && IsYesNo(parameter)) whole = yes ? 1 : 0;
                else if (value is double number && number == Math.Floor(number) && Math.Abs(number) <= int.MaxValue)
                    whole = (int)number;
                else throw BridgeException.Invalid(where + ": parameter '" + name + "' needs " + (IsYesNo(parameter) ? "true or false" : "a whole number"));
                accepted = parameter.Set(whole);
                break;

            case StorageType.String:
                if (value != null && !(value is string)) throw BridgeException.Invalid(where + ": parameter '" + name + "' needs text");
                // A null is written as an empty string, so text parameters are cleared rather than
                // refused.
                accepted = parameter.Set((string)value ?? "");
                break;

            case StorageType.ElementId:
                accepted = parameter.Set(Reference(document, parameter, value, where));
                break;

            default:
                throw BridgeException.Invalid(where + ": parameter '" + name + "' holds no value that can be set");
        }

        // Set returning false is reported as an error, so a silently refused value is never taken
        // as written.
        if (!accepted) throw new BridgeException("ROLLED_BACK", where + ": Revit did not accept the value for '" + name + "'");
    }

    /// <summary>
    /// A reference as a number, a UniqueId or a name. The name resolves against
    /// the elements of the class of this parameter's current target; a name
    /// that is in the project more than once is refused rather than picked at
    /// random.
    /// </summary>
    private static ElementId Reference(Document document, Parameter parameter, object value, string where)
    {
        var name = parameter.Definition?.Name ?? "?";
        // Null clears the reference by writing the invalid id.
        if (value == null) return ElementId.InvalidElementId;

        if (value is double number && number == Math.Floor(number) && Math.Abs(number) <= int.MaxValue)
            return new ElementId((int)number);

        if (!(value is string text) || text.Length == 0)
            throw BridgeException.Invalid(where + ": parameter '" + name + "' needs an element id, a name, a number or null");

        // A UniqueId is tried before a name.
        var byId = document.GetElement(text);
        if (byId != null) return byId.Id;

        var current = parameter.AsElementId();
        var template = Ids.Valid(current) ? document.GetElement(current) : null;
        // A name can only be resolved when the parameter already points at something, since that
        // target's class is what the name is searched in.
        if (template == null)
            throw BridgeException.NotFound(where + ": no element with the id '" + text + "' for '" + name + "'");

        var matches = new FilteredElementCollector(document)
            .OfClass(template.GetType())
            .Where(e => e.Name == text)
            .ToList();

        if (matches.Count == 1) return matches[0].Id;
        throw BridgeException.NotFound(matches.Count == 0
            ? where + ": no " + template.GetType().Name + " named '" + text + "' for '" + name + "'"
            : string.Format("{0}: {1} elements are named '{2}'; give the id", where, matches.Count, text));
    }

    // === the named parameters a feature uses ============================

    internal static double? Length(Element element, BuiltInParameter builtIn)
    {
        return Number(element, builtIn, Si.M);
    }

    internal static double? Area(Element element, BuiltInParameter builtIn)
    {
        return Number(element, builtIn, Si.M2);
    }

    internal static double? Volume(Element element, BuiltInParameter builtIn)
    {
        return Number(element, builtIn, Si.M3);
    }

    private static double? Number(Element element, BuiltInParameter builtIn, Func<double, double> convert)
    {
        var parameter = element?.get_Parameter(builtIn);
        if (parameter == null || !parameter.HasValue || parameter.StorageType != StorageType.Double) return null;
        var number = parameter.AsDouble();
        return double.IsNaN(number) || double.IsInfinity(number) ? (double?)null : convert(number);
    }

    internal static string Text(Element element, BuiltInParameter builtIn)
    {
        var parameter = element?.get_Parameter(builtIn);
        if (parameter == null || parameter.StorageType != StorageType.String) return null;
        var text = parameter.AsString();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    internal static bool SetLength(Element element, BuiltInParameter builtIn, double metres)
    {
        var parameter = element.get_Parameter(builtIn);
        // The value is given in metres and converted to feet here; false means missing, read-only
        // or refused, without telling which.
        return parameter != null && !parameter.IsReadOnly && parameter.Set(Si.Ft(metres));
    }

    internal static bool SetId(Element element, BuiltInParameter builtIn, ElementId id)
    {
        var parameter = element.get_Parameter(builtIn);
        return parameter != null && !parameter.IsReadOnly && parameter.Set(id);
    }

    private sealed class UnitChoice
    {
        internal ForgeTypeId Unit { get; }
        internal string Label { get; }

        internal UnitChoice(ForgeTypeId unit, string label)
        {
            Unit = unit;
            Label = label;
        }
    }
}
