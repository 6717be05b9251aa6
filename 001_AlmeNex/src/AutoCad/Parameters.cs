/*
 * Reads and writes the named parameters of AutoCAD entities for the `parameters` contract. Names
 * picks the parameter list from the entity's kind, Value turns each one into a wire value, and
 * Read wraps each value in a JSON record with its display text, unit and read-only flag, then adds
 * a dynamic block's properties. Write sets one parameter by name, resolving layers and linetypes
 * through Lookup and converting metres through UnitState, and throws BridgeException when the
 * value cannot be set. Names, Value and Write all find attributes through the same tag lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlmeNex.Bridge;
using AlmeNex.Drawing;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcRt = Autodesk.AutoCAD.Runtime;

namespace AlmeNex.AutoCad {
    /// <summary>The forms a parameter takes (contract `parameters`), on whichever object carries it.</summary>
    internal static class Parameters {
        /// <summary>
        /// The three common names always come first, then names for the entity's kind; the order of
        /// this list is the order Read reports in and the list a not-found error offers.
        /// </summary>
        internal static List<string> Names(Entity entity, Transaction transaction) {
            var names = new List<string> { "layer", "color", "linetype" };
            if (entity is DBText || entity is MText) names.AddRange(new[] { "text", "height", "rotation" });
            else if (entity is Dimension) names.Add("text");
            else if (entity is BlockReference reference && !(entity is Table)) {
                names.AddRange(new[] { "rotation", "scale" });
                // Each attribute becomes "attribute." plus its tag; two attributes sharing a tag
                // give the same name twice, and Attribute then resolves that name to the first
                // one.
                names.AddRange(Attributes(reference, transaction).Select(a => "attribute." + a.Tag));
            } else if (entity is Polyline || entity is Polyline2d || entity is Polyline3d) names.Add("closed");
            return names;
        }

        /// <summary>
        /// Lazy iterator: the transaction must stay open while it is enumerated, erased ids and
        /// non-attribute objects are skipped, and each attribute is opened only for read.
        /// </summary>
        internal static IEnumerable<AttributeReference> Attributes(BlockReference reference, Transaction transaction) {
            foreach (ObjectId id in reference.AttributeCollection) {
                if (id.IsErased) continue;
                if (transaction.GetObject(id, OpenMode.ForRead) is AttributeReference attribute) yield return attribute;
            }
        }

        /// <summary>
        /// Tag match ignores case and takes the first hit; returns null when no attribute carries
        /// the tag.
        /// </summary>
        internal static AttributeReference Attribute(BlockReference reference, string tag, Transaction transaction) =>
            Attributes(reference, transaction).FirstOrDefault(a =>
                string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase));

        /// <summary>A value as a wire value (metre lengths only against a declared unit).</summary>
        internal static object Value(Entity entity, string name, Transaction transaction, UnitState units) {
            // The "scale" and "closed" cases cast without checking, so they rely on the name
            // having come from Names for this entity; "text", "height" and "rotation" return null
            // for kinds that lack them.
            switch (name) {
                case "layer": return entity.Layer;
                case "color": return Forms.ColorValue(entity.Color);
                case "linetype": return entity.Linetype;
                case "text":
                    return entity is DBText text ? text.TextString
                        : entity is MText mtext ? mtext.Contents
                        : entity is Dimension dimension ? dimension.DimensionText ?? ""
                        : null;
                case "height": {
                        double? height = Height(entity);
                        // Heights are given only in metres; with no declared drawing unit the
                        // value is null rather than a number in unknown units.
                        return height.HasValue && units.Declared ? (object)units.Metres(height.Value) : null;
                    }
                case "rotation": {
                        return entity is DBText note ? Coordinates.Degrees(note.Rotation)
                            : entity is MText paragraph ? Coordinates.Degrees(paragraph.Rotation)
                            : entity is BlockReference block ? (object)Coordinates.Degrees(block.Rotation)
                            : null;
                    }
                case "scale":
                    Scale3d scale = ((BlockReference)entity).ScaleFactors;
                    // A uniform scale collapses to one number, e.g. (2, 2, 2) gives 2, while (1,
                    // 2, 1) gives the list [1, 2, 1].
                    if (scale.X == scale.Y && scale.Y == scale.Z) return Geometry.Clean(scale.X);
                    return new List<object> { Geometry.Clean(scale.X), Geometry.Clean(scale.Y), Geometry.Clean(scale.Z) };
                case "closed": return ((Curve)entity).Closed;
            }

            // Attribute names fall through the switch; the prefix is cut off, so "attribute.ROOM"
            // looks up tag "ROOM", and a missing tag yields null.
            if (name.StartsWith("attribute.", StringComparison.Ordinal) && entity is BlockReference holder) {
                AttributeReference attribute = Attribute(holder, name.Substring("attribute.".Length), transaction);
                return attribute?.TextString;
            }
            return null;
        }

        /// <summary>The value before a write; an insert's scale in the form it is written in.</summary>
        internal static object Before(Entity entity, string name, Transaction transaction, UnitState units) {
            // Only scale differs from Value here: it is built by ParameterValues.ScaleValue from
            // the three raw factors instead of Value's cleaned form.
            if (name == "scale" && entity is BlockReference holder) {
                Scale3d scale = holder.ScaleFactors;
                return ParameterValues.ScaleValue(scale.X, scale.Y, scale.Z);
            }
            return Value(entity, name, transaction, units);
        }

        /// <summary>
        /// Only dimensions accept empty text, since "" clears a dimension's override; Write passes
        /// this to the text validation.
        /// </summary>
        internal static bool EmptyTextAllowed(Entity entity) => entity is Dimension;

        /// <summary>The text height of a single-line or paragraph text.</summary>
        private static double? Height(Entity entity) {
            if (entity is DBText text) return text.Height;
            if (entity is MText mtext) return mtext.TextHeight;
            return null;
        }

        // ---- reading and writing -------------------------------------------

        internal static List<object> Read(Entity entity, Transaction transaction, UnitState units) {
            var result = new List<object>();
            // Values are read through Value so the record's value matches what Before and a later
            // read report.
            foreach (string name in Names(entity, transaction)) {
                object value = Value(entity, name, transaction, units);
                string display = null;
                string unit = null;
                bool readOnly = false;
                switch (name) {
                    case "color": display = entity.Color.ColorNameForDisplay; break;
                    case "height":
                        // Height is listed only for single-line and paragraph text, so Height is
                        // non-null here; the display is in drawing units even when the metre value
                        // is null.
                        display = Converter.DistanceToString(Height(entity).Value);
                        unit = units.Declared ? "m" : null;
                        // Without a declared unit the height is read-only, matching Write, which
                        // throws UnitMissing for it.
                        readOnly = !units.Declared;
                        break;
                    // Value holds degrees, so it is turned back to radians for the host's angle
                    // formatting.
                    case "rotation": display = Converter.AngleToString(Coordinates.Radians((double)value)); unit = "°"; break;
                    case "scale":
                        Scale3d scale = ((BlockReference)entity).ScaleFactors;
                        // Display always shows all three factors with up to six decimals, e.g.
                        // 1.5, 1.5, 1 shows as "1.5, 1.5, 1".
                        display = string.Join(", ", new[] { scale.X, scale.Y, scale.Z }.Select(f => f.ToString("0.######", CultureInfo.InvariantCulture)));
                        break;
                    case "closed": display = (bool)value ? "Yes" : "No"; break;
                    // Layer, linetype, text and attribute values are strings and display as they
                    // are; a null value displays as null.
                    default: display = value as string; break;
                }
                result.Add(new JsonObject()
                    .Set("name", name)
                    .Set("value", value)
                    .Set("display", display)
                    .Set("unit", unit)
                    .Set("readOnly", readOnly)
                    .Set("builtIn", null));
            }
            // an insert of a dynamic block also shows its properties, read-only
            if (entity is BlockReference inserted && inserted.IsDynamicBlock)
                result.AddRange(Properties(inserted, units));
            return result;
        }

        /// <summary>
        /// Dynamic block properties are reported read-only, named with the property prefix, and
        /// converted to metres, square metres or degrees by their declared unit type.
        /// </summary>
        private static IEnumerable<object> Properties(BlockReference reference, UnitState units) {
            DynamicBlockReferencePropertyCollection collection = PropertiesOf(reference);
            if (collection == null) yield break;
            foreach (DynamicBlockReferenceProperty property in collection) {
                object raw = property.Value;
                object value;
                string unit = null;
                // Display defaults to the raw value in invariant culture; a point gets none, as it
                // is reported as coordinates instead.
                string display = raw is Point3d ? null : Convert.ToString(raw, CultureInfo.InvariantCulture);
                switch (raw) {
                    case double d: {
                            if (property.UnitsType == DynamicBlockReferencePropertyUnitsType.Distance) {
                                // Distances and areas need a declared unit to be given in metres;
                                // otherwise the value is null and only the display, in drawing
                                // units, remains.
                                value = units.Declared ? (object)units.Metres(d) : null;
                                unit = units.Declared ? "m" : null;
                                display = Converter.DistanceToString(d);
                            } else if (property.UnitsType == DynamicBlockReferencePropertyUnitsType.Angular) {
                                value = Coordinates.Degrees(d);
                                unit = "°";
                                display = Converter.AngleToString(d);
                            } else if (property.UnitsType == DynamicBlockReferencePropertyUnitsType.Area) {
                                // Areas keep the invariant-culture display set above.
                                value = units.Declared ? (object)units.SquareMetres(d) : null;
                                unit = units.Declared ? "m²" : null;
                            } else value = d;
                            break;
                        }
                    // A short is widened to int so the wire value is a plain integer.
                    case short s: value = (int)s; break;
                    case int i: value = i; break;
                    case long l: value = l; break;
                    case string s: value = s; break;
                    case Point3d point:
                        value = units.Declared ? Coordinates.Point(point, units) : null;
                        unit = units.Declared ? "m" : null;
                        break;
                    // Any other value type is reported by its display text.
                    default: value = display; break;
                }
                yield return new JsonObject()
                    .Set("name", AlmeNex.Drawing.Dialect.PropertyPrefix + property.PropertyName)
                    .Set("value", value)
                    .Set("display", display)
                    .Set("unit", unit)
                    .Set("readOnly", true)
                    .Set("builtIn", null);
            }
        }

        private static DynamicBlockReferencePropertyCollection PropertiesOf(BlockReference reference) {
            // Reading the property collection can raise an AutoCAD runtime exception; that is
            // treated as having no properties.
            try { return reference.DynamicBlockReferencePropertyCollection; }
            catch (AcRt.Exception) { return null; }
        }

        /// <summary>Set one parameter by its contract name; a name the object lacks is not found.</summary>
        internal static void Write(Entity entity, string name, object value, Transaction transaction, Lookup find, UnitState units, string where) {
            // Each case returns when it sets something; a kind that lacks the parameter breaks out
            // of the switch and ends in the not-found error at the end.
            switch (name) {
                case "layer":
                    LayerTableRecord layer = find.Layer(ParameterValues.Text(value, name, where), where);
                    // Putting anything on a locked layer would annotate what the user fenced off.
                    if (layer.IsLocked)
                        throw new BridgeException("READ_ONLY",
                            where + ": the layer '" + layer.Name + "' is locked; nothing is put on it");
                    entity.LayerId = layer.ObjectId;
                    return;
                case "color": entity.Color = ColorOf(value, where); return;
                case "linetype": entity.LinetypeId = find.Linetype(ParameterValues.Text(value, name, where), where).ObjectId; return;
                case "text": {
                        // Empty text passes validation only for dimensions, as EmptyTextAllowed
                        // decides.
                        string text = ParameterValues.Text(value, name, where, EmptyTextAllowed(entity));
                        if (entity is DBText note) note.TextString = text;
                        else if (entity is MText paragraph) paragraph.Contents = text;
                        else if (entity is Dimension dimension) dimension.DimensionText = text;
                        else break;
                        return;
                    }
                case "height": {
                        // The missing unit is reported before the value is validated, so a drawing
                        // with no unit gets this error whatever value was sent.
                        if (!units.Declared) throw UnitMissing(where);
                        double height = ParameterValues.Height(value, where);
                        // The metre value is converted to drawing units, e.g. 0.0025 m becomes 2.5
                        // in a millimetre drawing.
                        if (entity is DBText note) note.Height = units.Units(height);
                        else if (entity is MText paragraph) paragraph.TextHeight = units.Units(height);
                        else break;
                        return;
                    }
                case "rotation": {
                        // Rotation arrives in degrees and is stored in radians.
                        double rotation = Coordinates.Radians(ParameterValues.Rotation(value, where));
                        if (entity is DBText note) note.Rotation = rotation;
                        else if (entity is MText paragraph) paragraph.Rotation = rotation;
                        else if (entity is BlockReference block && !(entity is Table)) block.Rotation = rotation;
                        else break;
                        return;
                    }
                case "scale":
                    if (entity is BlockReference target && !(entity is Table)) {
                        double[] factors = ParameterValues.Scale(value, where);
                        // ParameterValues.Scale is expected to give three factors, X, Y and Z.
                        target.ScaleFactors = new Scale3d(factors[0], factors[1], factors[2]);
                        return;
                    }
                    break;
                case "closed": {
                        bool closed = ParameterValues.Closed(value, where);
                        if (entity is Polyline line) line.Closed = closed;
                        else if (entity is Polyline2d line2d) line2d.Closed = closed;
                        else if (entity is Polyline3d line3d) line3d.Closed = closed;
                        else break;
                        return;
                    }
            }

            if (name.StartsWith("attribute.", StringComparison.Ordinal) && entity is BlockReference holder) {
                AttributeReference attribute = Attribute(holder, name.Substring("attribute.".Length), transaction);
                if (attribute != null) {
                    // Attribute text may be empty, unlike plain text.
                    string text = ParameterValues.Text(value, name, where, true);
                    var attributeLayer = (LayerTableRecord)transaction.GetObject(attribute.LayerId, OpenMode.ForRead);
                    if (attributeLayer.IsLocked)
                        throw new BridgeException("READ_ONLY",
                            where + ": the attribute " + name + " lies on the locked layer '" + attributeLayer.Name + "'");
                    // Attributes were opened for read in Attributes, so the object is upgraded
                    // before it is changed.
                    attribute.UpgradeOpen();
                    attribute.TextString = text;
                    // A multiline attribute keeps its formatted text in its own MText record;
                    // updating only the DBText would leave the value the user sees unchanged.
                    if (attribute.IsMTextAttribute) attribute.UpdateMTextAttribute();
                    return;
                }
            }
            // The error names the object's DXF class and lists the parameter names it does have.
            throw BridgeException.NotFound(where + ": the " + entity.GetRXClass().DxfName
                + " has no parameter '" + name + "'", Names(entity, transaction));
        }

        /// <summary>
        /// Shared error for any metre length written while the drawing's INSUNITS is 0.
        /// </summary>
        internal static BridgeException UnitMissing(string where) =>
            new BridgeException("READ_ONLY", where
                + ": the drawing names no unit (INSUNITS 0), so no length can be given in metres; enter it first:"
                + " setParameters on 'drawing' with { unit: mm | cm | dm | m | in | ft }");

        internal static Color ColorOf(object value, string where) {
            ColorChoice color = ParameterValues.Color(value, where);
            switch (color.Kind) {
                // ACI 256 means by layer and 0 means by block in AutoCAD's colour index, each
                // paired with its colour method.
                case ColorKind.ByLayer: return Color.FromColorIndex(ColorMethod.ByLayer, 256);
                case ColorKind.ByBlock: return Color.FromColorIndex(ColorMethod.ByBlock, 0);
                case ColorKind.Rgb: return Color.FromRgb(color.Red, color.Green, color.Blue);
                // Any other choice is an index colour, narrowed to short for the host.
                default: return Color.FromColorIndex(ColorMethod.ByAci, (short)color.Index);
            }
        }
    }
}
