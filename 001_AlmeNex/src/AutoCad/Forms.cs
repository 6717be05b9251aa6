/*
 * Turns AutoCAD entities and drawing tables into JsonObject records. Element always sets identity
 * fields and extras, and it adds location, box and quantities only when units are declared.
 * Details reuses Element with every vertex and then appends parameters. All instance methods open
 * objects ForRead through the one transaction given at construction. Style names are cached per
 * ObjectId across calls. Many geometry readers catch AutoCAD runtime exceptions and leave a field
 * out (or null) instead of failing, and the static helpers build color values and records for
 * layers, views, spaces and layouts.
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

namespace AlmeNex.AutoCad;

/// <summary>
/// Converts drawing objects into the neutral element and detail models.
/// </summary>
sealed class Forms
{
    /// <summary>
    /// Caps how many vertices a location lists unless allPoints is set; for example, a 500-vertex
    /// polyline yields 200 points plus pointCount 500.
    /// </summary>
    internal const int ListedPoints = 200;

    /// <summary>
    /// Every GetObject call goes through this transaction, so it must stay open for as long as this
    /// instance is used.
    /// </summary>
    readonly Transaction transaction;
    readonly UnitState units;
    /// <summary>
    /// Maps a style record id to its name; ids that don't open as a SymbolTableRecord are stored as
    /// an empty name, which StyleName reports as null.
    /// </summary>
    readonly Dictionary<ObjectId, string?> styleNames = new();

    internal Forms(Transaction transaction, UnitState units)
    {
        this.transaction = transaction;
        this.units = units;
    }

    internal UnitState Units => units;

    /// <summary>
    /// Converts an entity, including its location, box, and quantities.
    /// </summary>
    internal JsonObject Element(Entity entity, Space space, bool allPoints = false)
    {
        var native = entity.GetRXClass();
        var category = Kinds.Category(entity, this.transaction);

        var result = new JsonObject()
            .Set("id", Handles.Of(entity.ObjectId))
            .Set("category", category)
            .Set("nativeCategory", Kinds.Native(native))
            .Set("name", Name(entity))
            .Set("type", TypeName(entity))
            .Set("layer", entity.Layer)
            .Set("space", space.Name);

        // Extras runs before the units check, so text, tag, scale, closed and the xref or dynamic
        // flags appear even when units are undeclared.
        Extras(entity, category, result);
        // Without declared units, the result has no location, box or quantities, since all of them
        // go through unit conversion.
        if (!this.units.Declared) return result;

        result.Set("location", Location(entity, allPoints, result))
            .Set("box", Box(entity))
            .Set("quantities", Quantities(entity, category));

        return result;
    }

    string? Name(Entity entity)
    {
        switch (entity)
        {
            // Table derives from BlockReference, so it is excluded here and falls through to null.
            case BlockReference reference when !(entity is Table): return BlockName(reference);
            case AttributeDefinition attribute: return attribute.Tag;
            default: return null;
        }
    }

    internal string BlockName(BlockReference reference)
    {
        // For a dynamic block, this reads the name from DynamicBlockTableRecord rather than from
        // the reference's own BlockTableRecord.
        var id = reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord;
        var definition = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
        return definition.Name;
    }

    string? TypeName(Entity entity)
    {
        switch (entity)
        {
            case Hatch hatch: return hatch.PatternName;
            case DBText text: return text.TextStyleName;
            case MText text: return text.TextStyleName;
            case MLeader leader: return StyleName(leader.TextStyleId);
            case Dimension dimension: return dimension.DimensionStyleName;
            case Leader leader: return leader.DimensionStyleName;
            case Table: return null;
            case BlockReference reference: return BlockName(reference);
            default: return null;
        }
    }

    string? StyleName(ObjectId id)
    {
        // Null or erased ids return null without opening anything or touching the cache.
        if (id.IsNull || id.IsErased) return null;
        if (!styleNames.TryGetValue(id, out var name))
        {
            // The as-cast keeps an id that isn't a symbol table record from throwing; it caches as
            // an empty name.
            var record = transaction.GetObject(id, OpenMode.ForRead) as SymbolTableRecord;
            name = record?.Name ?? "";
            styleNames[id] = name;
        }
        return name.Length == 0 ? null : name;
    }

    void Extras(Entity entity, string? category, JsonObject result)
    {
        // closed is written only for curves classed as "line", and it falls back to false when
        // Closed throws.
        if (entity is Curve curve && category == "line") result.Set("closed", Closed(curve));

        var text = Text(entity);
        if (text != null) result.Set("text", text);
        if (entity is AttributeDefinition attribute) result.Set("tag", attribute.Tag);

        if (entity is BlockReference reference && !(entity is Table))
        {
            var scale = reference.ScaleFactors;
            result.Set("scale", new List<object?> { Geometry.Clean(scale.X), Geometry.Clean(scale.Y), Geometry.Clean(scale.Z) });
            // An xref reference is flagged as xref only; dynamic is checked only when it is not an
            // xref.
            if (Kinds.IsXref(reference, this.transaction)) result.Set("xref", true);
            else if (reference.IsDynamicBlock) result.Set("dynamic", true);
        }
    }

    static bool Closed(Curve curve)
    {
        // Reading Closed can throw for some curve types, and that case is treated as open.
        try { return curve.Closed; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
    }

    internal string? Text(Entity entity)
    {
        switch (entity)
        {
            case DBText text: return text.TextString;
            case MText text: return text.Text;
            case MLeader leader when leader.ContentType == ContentType.MTextContent:
                // The leader hands out a copy of its text, which is disposed once read.
                using (MText? content = leader.MText) return content?.Text;
            // A dimension reports the text it would display, not the raw override.
            case Dimension dimension: return DisplayedText(dimension);
            default: return null;
        }
    }

    static string? DisplayedText(Dimension dimension)
    {
        // FormatMeasurement applies the override text to the measurement; if it throws, the raw
        // override is returned, or null when it is empty.
        try { return dimension.FormatMeasurement(dimension.Measurement, dimension.DimensionText ?? ""); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return string.IsNullOrEmpty(dimension.DimensionText) ? null : dimension.DimensionText; }
    }

    List<object?> Point(Point3d point) => Coordinates.Point(point, units)!;

    JsonObject? Curve(Point3d start, Point3d end) => new JsonObject()
        .Set("kind", "curve").Set("start", Point(start)).Set("end", Point(end));

    JsonObject? Location(Entity entity, bool allPoints, JsonObject element)
    {
        try
        {
            // Derived types must precede their bases: the specific dimension types before
            // Dimension, and Table before BlockReference. Any AutoCAD runtime exception here
            // yields a null location.
            switch (entity)
            {
                case Line line: return Curve(line.StartPoint, line.EndPoint);
                case Polyline polyline: return Polyline(polyline, allPoints, element);
                case Polyline2d polyline: return Vertices(polyline, Vertices2d(polyline), allPoints, element);
                case Polyline3d polyline: return Vertices(polyline, Vertices3d(polyline), allPoints, element);
                case Arc arc:
                {
                    var result = Curve(arc.StartPoint, arc.EndPoint)!
                        .Set("center", Point(arc.Center)).Set("radius", units.Metres(arc.Radius));
                    // Angles are added only when the arc's normal is within 1e-9 of +Z or -Z. With
                    // a -Z normal, the sweep takes a negative sign, so a TotalAngle of 0.5π
                    // becomes -0.5π before conversion.
                    if (Math.Abs(Math.Abs(arc.Normal.Z) - 1) < 1e-9)
                    {
                        // The start angle is taken from the center-to-start vector in the XY
                        // plane.
                        var direction = arc.Center.GetVectorTo(arc.StartPoint);
                        result.Set("startAngle", Coordinates.Degrees(Math.Atan2(direction.Y, direction.X)))
                            .Set("sweep", Coordinates.Degrees(arc.TotalAngle * Math.Sign(arc.Normal.Z)));
                    }
                    return result;
                }
                // A circle's start and end points coincide, so this location is a closed curve
                // with center and radius.
                case Circle circle: return Curve(circle.StartPoint, circle.EndPoint)!
                    .Set("center", Point(circle.Center)).Set("radius", units.Metres(circle.Radius));
                case Ellipse ellipse: return Curve(ellipse.StartPoint, ellipse.EndPoint)!
                    .Set("center", Point(ellipse.Center));
                // Xline and Ray give two points on an unbounded line, and infinite marks that
                // these are not endpoints.
                case Xline xline: return Curve(xline.BasePoint, xline.SecondPoint)!.Set("infinite", true);
                case Ray ray: return Curve(ray.BasePoint, ray.SecondPoint)!.Set("infinite", true);
                case Leader leader: return Curve(leader.FirstVertex, leader.LastVertex);
                case Spline spline: return Curve(spline.StartPoint, spline.EndPoint);
                case DBText text: return new JsonObject().Set("kind", "point").Set("point", Point(text.Position)!)
                    .Set("rotation", Coordinates.Degrees(text.Rotation));
                case MText text: return new JsonObject().Set("kind", "point").Set("point", Point(text.Location)!)
                    .Set("rotation", Coordinates.Degrees(text.Rotation));
                case AlignedDimension dimension: return Curve(dimension.XLine1Point, dimension.XLine2Point);
                case RotatedDimension dimension: return Curve(dimension.XLine1Point, dimension.XLine2Point);
                case RadialDimension dimension: return Curve(dimension.Center, dimension.ChordPoint);
                case DiametricDimension dimension: return Curve(dimension.FarChordPoint, dimension.ChordPoint);
                // Dimension kinds without a case above are placed at their text position.
                case Dimension dimension: return new JsonObject().Set("kind", "point").Set("point", Point(dimension.TextPosition)!);
                // Tables get no location.
                case Table: return null;
                case BlockReference block: return new JsonObject().Set("kind", "point").Set("point", Point(block.Position)!)
                    .Set("rotation", Coordinates.Degrees(block.Rotation));
                case DBPoint point: return new JsonObject().Set("kind", "point").Set("point", Point(point.Position)!);
                default: return null;
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }

    JsonObject? Polyline(Polyline polyline, bool allPoints, JsonObject element)
    {
        // The loop visits every vertex so bulges past the cap are still detected, but it stores
        // only the first ListedPoints points unless allPoints is set.
        var count = polyline.NumberOfVertices;
        var points = new List<Point3d>(Math.Min(count, ListedPoints));
        bool arcs = false;
        for (int i = 0; i < count; i++)
        {
            if (allPoints || i < ListedPoints) points.Add(polyline.GetPoint3dAt(i));
            // The last vertex's bulge counts only on a closed polyline. On an open polyline with 3
            // vertices, only the bulges at indices 0 and 1 are checked.
            if ((polyline.Closed || i < count - 1) && polyline.GetBulgeAt(i) != 0) arcs = true;
        }
        if (arcs) element.Set("arcs", true);
        // The full vertex count is passed so Points can report pointCount when the list was cut.
        return Points(Curve(polyline.StartPoint, polyline.EndPoint)!, points, count);
    }

    List<Point3d> Vertices2d(Polyline2d polyline)
    {
        var result = new List<Point3d>();
        foreach (ObjectId id in polyline)
            if (transaction.GetObject(id, OpenMode.ForRead) is Vertex2d vertex && vertex.VertexType != Vertex2dType.SplineControlVertex)
                result.Add(polyline.VertexPosition(vertex));
        return result;
    }

    List<Point3d> Vertices3d(Polyline3d polyline)
    {
        var result = new List<Point3d>();
        foreach (ObjectId id in polyline)
            if (transaction.GetObject(id, OpenMode.ForRead) is PolylineVertex3d vertex && vertex.VertexType != Vertex3dType.ControlVertex)
                result.Add(vertex.Position);
        return result;
    }

    JsonObject? Vertices(Curve curve, List<Point3d> all, bool allPoints, JsonObject element)
    {
        // A second pass over the 2D vertices sets arcs at the first nonzero bulge. Polyline3d has
        // no bulges, so it never gets the flag.
        if (curve is Polyline2d polyline)
            foreach (ObjectId id in polyline)
                if (transaction.GetObject(id, OpenMode.ForRead) is Vertex2d vertex && vertex.Bulge != 0) { element.Set("arcs", true); break; }
        // The vertex list is always gathered in full, so all.Count is the true count even when the
        // output is truncated.
        var points = allPoints ? all : all.Take(ListedPoints).ToList();
        return Points(Curve(curve.StartPoint, curve.EndPoint)!, points, all.Count);
    }

    JsonObject Points(JsonObject location, List<Point3d> points, int count)
    {
        // Points become [x, y] pairs only if every Z converts to exactly zero; a single nonzero Z
        // makes every point [x, y, z]. An empty list counts as flat.
        bool flat = points.All(p => units.Metres(p.Z) == 0);
        location.Set("points", points.Select(p => flat
            ? (object?)new List<object?> { units.Metres(p.X), units.Metres(p.Y) }
            : new List<object?> { units.Metres(p.X), units.Metres(p.Y), units.Metres(p.Z) }).ToList());
        // pointCount appears only when points were cut, such as 200 listed out of 500.
        if (count > points.Count) location.Set("pointCount", count);
        return location;
    }

    JsonObject? Box(Entity entity)
    {
        Extents3d? bounds;
        // Bounds can throw or be null for entities without extents, and either case gives no box.
        try { bounds = entity.Bounds; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        if (bounds == null) return null;
        var extents = bounds.Value;
        // Extents with NaN, infinite values or any coordinate beyond 1e20 in magnitude are dropped
        // instead of being converted.
        if (!Finite(extents.MinPoint) || !Finite(extents.MaxPoint)) return null;
        return new JsonObject().Set("min", Point(extents.MinPoint)).Set("max", Point(extents.MaxPoint));
    }

    static bool Finite(Point3d p) => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsNaN(p.Z)
        && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y) && !double.IsInfinity(p.Z)
        && Math.Abs(p.X) <= 1e20 && Math.Abs(p.Y) <= 1e20 && Math.Abs(p.Z) <= 1e20;

    JsonObject Quantities(Entity entity, string? category)
    {
        var q = new JsonObject();
        switch (entity)
        {
            // Xline and Ray are excluded because they are unbounded. Length is the absolute
            // difference of distances at the end and start parameters, and area is added only for
            // closed curves.
            case Curve curve when category == "line" && curve is not Xline && curve is not Ray:
                Add(q, "length", () => units.Metres(Math.Abs(curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam))));
                if (Closed(curve)) Add(q, "area", () => units.SquareMetres(Math.Abs(curve.Area)));
                break;
            case Hatch hatch: Add(q, "area", () => units.SquareMetres(hatch.Area)); break;
            case Region region: Add(q, "area", () => units.SquareMetres(region.Area)); break;
            case DBText text: Add(q, "height", () => units.Metres(text.Height)); break;
            case MText text: Add(q, "height", () => units.Metres(text.TextHeight)); break;
            // Only these dimension kinds report a measured length; other dimensions add no
            // quantities.
            case RotatedDimension or AlignedDimension or RadialDimension or DiametricDimension or RadialDimensionLarge:
                Add(q, "length", () => units.Metres(((Dimension)entity).Measurement)); break;
        }
        return q;
    }

    /// <summary>
    /// Taking a delegate lets an AutoCAD exception thrown while reading a property be caught here.
    /// Exceptions and NaN or infinite results both leave the key out, so quantities may be an empty
    /// object.
    /// </summary>
    static void Add(JsonObject quantities, string key, Func<double> compute)
    {
        double value;
        try { value = compute(); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return; }
        if (!double.IsNaN(value) && !double.IsInfinity(value)) quantities.Set(key, value);
    }

    /// <summary>
    /// Converts an entity with all of its points and its parameters.
    /// </summary>
    internal JsonObject Details(Entity entity, Space space)
    {
        // allPoints is true, so the location lists every vertex and never gets pointCount.
        var details = Element(entity, space, allPoints: true);
        details.Set("parameters", Parameters.Read(entity, this.transaction, this.units));
        return details;
    }

    // --- color --------------------------------------------------------------

    internal static object? ColorValue(Color color)
    {
        // ByLayer and ByBlock become strings, and a true color becomes hex: red 255, green 128,
        // blue 0 gives "#FF8000". Any other method returns the color index as an int.
        if (color.IsByLayer) return "ByLayer";
        if (color.IsByBlock) return "ByBlock";
        if (color.ColorMethod == ColorMethod.ByColor)
            return "#" + color.Red.ToString("X2", CultureInfo.InvariantCulture)
                + color.Green.ToString("X2", CultureInfo.InvariantCulture)
                + color.Blue.ToString("X2", CultureInfo.InvariantCulture);
        return (int)color.ColorIndex;
    }

    /// <summary>
    /// A true color is mapped to an index through EntityColor.LookUpAci, so the result is an index
    /// number for any color method.
    /// </summary>
    internal static int ColorNumber(Color color) => color.ColorMethod == ColorMethod.ByColor
        ? EntityColor.LookUpAci(color.Red, color.Green, color.Blue) : color.ColorIndex;

    // --- elements the drawing itself contributes -----------------------------

    internal static JsonObject Layer(LayerTableRecord layer) => new JsonObject()
        .Set("id", Handles.Of(layer.ObjectId)).Set("category", "other").Set("nativeCategory", "LAYER")
        .Set("name", layer.Name).Set("layer", layer.Name);

    /// <summary>
    /// The whole drawing uses the fixed id "drawing" because it has no handle of its own.
    /// </summary>
    internal static JsonObject DrawingElement(string title) => new JsonObject()
        .Set("id", "drawing").Set("category", "other").Set("nativeCategory", "DRAWING").Set("name", title);

    /// <summary>
    /// active holds only when the given name matches this space exactly (ordinal); a null name
    /// makes it false.
    /// </summary>
    internal static JsonObject View(Space space, string? active, int viewports) => new JsonObject()
        .Set("id", Handles.Of(space.Layout))
        .Set("name", space.Name)
        .Set("kind", space.IsModel ? "drafting" : "sheet")
        .Set("level", null)
        .Set("active", active != null && string.Equals(active, space.Name, StringComparison.Ordinal))
        .Set("viewports", viewports);

    /// <summary>One space of the drawing as status lists it.</summary>
    internal static JsonObject Space(Space space) => new JsonObject()
        .Set("id", Handles.Of(space.Layout))
        .Set("name", space.Name)
        .Set("kind", space.IsModel ? "model" : "paper")
        .Set("order", space.Order);

    /// <summary>
    /// A paper layout: current when its tab is in front, active when its space is the one being
    /// drawn in (not so while a viewport on it is entered into model space).
    /// </summary>
    internal static JsonObject Layout(Space space, bool current, bool active) => new JsonObject()
        .Set("id", Handles.Of(space.Layout))
        .Set("name", space.Name)
        .Set("order", space.Order)
        .Set("current", current)
        .Set("active", active);

    /// <summary>
    /// color is always an index number from ColorNumber, and trueColor is added only when the layer
    /// uses a true color. The linetype name goes through the shared style cache, and count is taken
    /// as given by the caller.
    /// </summary>
    internal JsonObject LayerInfo(LayerTableRecord layer, ObjectId current, int count)
    {
        var info = new JsonObject()
            .Set("id", Handles.Of(layer.ObjectId))
            .Set("name", layer.Name)
            .Set("color", ColorNumber(layer.Color));
        if (layer.Color.ColorMethod == ColorMethod.ByColor) info.Set("trueColor", ColorValue(layer.Color));
        return info
            .Set("linetype", StyleName(layer.LinetypeObjectId))
            .Set("off", layer.IsOff).Set("frozen", layer.IsFrozen).Set("locked", layer.IsLocked).Set("plottable", layer.IsPlottable)
            .Set("current", layer.ObjectId == current).Set("count", count).Set("xref", Lookup.FromXref(layer));
    }
}
