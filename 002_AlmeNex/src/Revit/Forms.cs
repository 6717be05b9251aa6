/*
 * Builds JSON summaries, in SI units, of the elements, rooms, types, views and levels of one Revit
 * document. An instance wraps a single Document and caches level lookups, so it serves one
 * document only. Element gives the summary form, and Details adds parameters, type parameters and
 * materials to it. The static helpers need no document and can be called without an instance.
 * Revit calls that may answer with an ApplicationException are caught, so a failing property
 * becomes a null value or a missing key instead of an error.
 */
using System.Collections.Generic;
using System.Linq;
using AlmeNex.Bridge;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;

namespace AlmeNex.Revit
{
    internal sealed class Forms
    {
        private readonly Document document;
        /// <summary>
        /// Keyed by the numeric id value. Ids that resolve to something other than a level are
        /// stored as null, so they are not looked up again. Entries are never removed or refreshed
        /// while the instance lives.
        /// </summary>
        private readonly Dictionary<long, Level> levels = new Dictionary<long, Level>();

        internal Forms(Document document)
        {
            this.document = document;
        }

        // "Family: Type" when the type carries a family, the name alone otherwise.
        internal static string Label(ElementType type)
        {
            // For example, FamilyName "Basic Wall" and Name "Generic 200" give "Basic Wall:
            // Generic 200". A null or empty FamilyName gives just "Generic 200".
            return string.IsNullOrEmpty(type.FamilyName) ? type.Name : type.FamilyName + ": " + type.Name;
        }

        /// <summary>
        /// Reading Name can throw for some elements; the "name" key then gets null.
        /// </summary>
        private static string SafeName(Element element)
        {
            try { return element.Name; }
            catch (ApplicationException) { return null; }
        }

        // Levels by id, cached; an id that is not a level caches null.
        private Level LevelById(ElementId id)
        {
            // Ids that Ids.Valid rejects return null at once and are never put into the cache.
            if (!Ids.Valid(id)) return null;
            long key = Ids.Value(id);
            Level level;
            if (!levels.TryGetValue(key, out level))
            {
                // The `as` cast turns a missing or non-level element into null, and that null is
                // cached as well.
                level = document.GetElement(id) as Level;
                levels[key] = level;
            }
            return level;
        }

        // An element's level: its own LevelId, else one of the level parameters, else the
        // level of the view that owns it. A level has none.
        internal Level LevelOf(Element element)
        {
            if (element is Autodesk.Revit.DB.Level) return null;
            Level level = LevelById(element.LevelId);
            if (level != null) return level;

            // The parameters are tried in array order and the first one that resolves to a level
            // wins. Parameters that do not store an ElementId are skipped, because AsElementId
            // would not hold a level id.
            foreach (BuiltInParameter builtIn in LevelParameters)
            {
                Parameter parameter = element.get_Parameter(builtIn);
                if (parameter == null || parameter.StorageType != StorageType.ElementId) continue;
                level = LevelById(parameter.AsElementId());
                if (level != null) return level;
            }

            // This is the last resort and covers view-owned elements. It yields null when the
            // owner view has no generated level.
            if (Ids.Valid(element.OwnerViewId))
            {
                Autodesk.Revit.DB.View owner = document.GetElement(element.OwnerViewId) as Autodesk.Revit.DB.View;
                if (owner != null && owner.GenLevel != null) return owner.GenLevel;
            }
            return null;
        }

        // The summary form of an element.
        internal JsonObject Element(Element element)
        {
            // When the element has no ElementType, type is null, so "type" and "typeId" are null.
            ElementType type = document.GetElement(element.GetTypeId()) as ElementType;
            Level level = LevelOf(element);
            // Every key is set even when its value is null. Quantities always returns an object,
            // which may be empty.
            JsonObject json = new JsonObject()
                .Set("id", element.UniqueId)
                .Set("elementId", Ids.Value(element.Id))
                .Set("category", Categories.Of(element))
                .Set("nativeCategory", Categories.Native(element))
                .Set("name", SafeName(element))
                .Set("type", type == null ? null : Label(type))
                .Set("typeId", type?.UniqueId)
                .Set("level", level?.Name)
                .Set("levelId", level?.UniqueId)
                .Set("mark", Parameters.Text(element, BuiltInParameter.ALL_MODEL_MARK))
                .Set("location", Location(element))
                .Set("box", Box(BoundingBox(element)))
                .Set("quantities", Quantities(element, type));

            FamilyInstance instance = element as FamilyInstance;
            // "host" is added only for hosted family instances; other elements lack the key here.
            // Details sets it for every element.
            if (instance != null && instance.Host != null) json.Set("host", instance.Host.UniqueId);
            return json;
        }

        internal static JsonObject Location(Element element)
        {
            // Reading Location, or the curve's end points, may throw. Any such failure makes the
            // whole location null.
            try
            {
                LocationPoint point = element.Location as LocationPoint;
                if (point != null)
                {
                    JsonObject json = new JsonObject()
                        .Set("kind", "point")
                        .Set("point", Si.Point(point.Point));
                    // A point without a rotation answers with an ApplicationException.
                    try { json.Set("rotation", Si.Degrees(point.Rotation)); }
                    catch (ApplicationException) { }
                    return json;
                }

                LocationCurve curve = element.Location as LocationCurve;
                // Only a bound curve has end points at indices 0 and 1. An unbound curve falls
                // through and gives null.
                if (curve != null && curve.Curve != null && curve.Curve.IsBound)
                {
                    return new JsonObject()
                        .Set("kind", "curve")
                        .Set("start", Si.Point(curve.Curve.GetEndPoint(0)))
                        .Set("end", Si.Point(curve.Curve.GetEndPoint(1)));
                }
                return null;
            }
            catch (ApplicationException) { return null; }
        }

        private static BoundingBoxXYZ BoundingBox(Element element)
        {
            // Passing a null view asks for the element's model bounding box, not one tied to a
            // view.
            try { return element.get_BoundingBox(null); }
            catch (ApplicationException) { return null; }
        }

        internal static JsonObject Box(BoundingBoxXYZ box)
        {
            // A box with either corner missing counts as no box at all.
            if (box == null || box.Min == null || box.Max == null) return null;
            return new JsonObject().Set("min", Si.Point(box.Min)).Set("max", Si.Point(box.Max));
        }

        // An element's measurements in SI units: a room's from its own properties, the
        // rest from their computed parameters, with a thickness for host elements and
        // sizes for family instances.
        private JsonObject Quantities(Element element, ElementType type)
        {
            JsonObject json = new JsonObject();

            Room room = element as Room;
            if (room != null)
            {
                // A null Location means the room is not placed, and an area of 0 means it is not
                // enclosed. Area, perimeter and volume are reported only for a placed, enclosed
                // room, while height is read in every case.
                if (room.Location != null && room.Area > 0)
                {
                    json.Set("area", Si.M2(room.Area));
                    json.SetIfPresent("perimeter", Parameters.Length(room, BuiltInParameter.ROOM_PERIMETER));
                    if (room.Volume > 0) json.Set("volume", Si.M3(room.Volume));
                }
                json.SetIfPresent("height", Parameters.Length(room, BuiltInParameter.ROOM_HEIGHT));
                // The early return keeps rooms away from the host-element parameters below.
                return json;
            }

            // These computed parameters exist on many kinds of element. SetIfPresent drops any
            // that yield null.
            json.SetIfPresent("length", Parameters.Length(element, BuiltInParameter.CURVE_ELEM_LENGTH));
            json.SetIfPresent("area", Parameters.Area(element, BuiltInParameter.HOST_AREA_COMPUTED));
            json.SetIfPresent("volume", Parameters.Volume(element, BuiltInParameter.HOST_VOLUME_COMPUTED));

            if (element is Wall)
            {
                json.SetIfPresent("height", Parameters.Length(element, BuiltInParameter.WALL_USER_HEIGHT_PARAM));
                // Width is in Revit internal units, and Si.M converts it to metres.
                Wall wall = element as Wall;
                // A stacked wall has no single thickness.
                if (wall.WallType != null && wall.WallType.Kind != WallKind.Stacked) json.Set("thickness", Si.M(wall.Width));
            }
            else if (element is Floor)
            {
                json.SetIfPresent("thickness", Parameters.Length(element, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM));
            }
            else if (element is RoofBase)
            {
                json.SetIfPresent("thickness", Parameters.Length(element, BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM));
            }
            else if (element is Ceiling)
            {
                // The ceiling's thickness comes from its type's compound structure. A type that is
                // not a HostObjAttributes becomes null, and Thickness then returns null.
                json.SetIfPresent("thickness", Thickness(type as HostObjAttributes));
            }
            else if (element is FamilyInstance)
            {
                // Sizes come as instance parameters on some content and as type
                // parameters on other; both are consulted.
                json.SetIfPresent("width", First(element, type, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.GENERIC_WIDTH, BuiltInParameter.CASEWORK_WIDTH));
                json.SetIfPresent("height", First(element, type, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.GENERIC_HEIGHT, BuiltInParameter.CASEWORK_HEIGHT));
            }
            return json;
        }

        // The first positive length from the element, else its type; zero and absent
        // answer to the next name.
        private static double? First(Element element, ElementType type, params BuiltInParameter[] builtIns)
        {
            // The type is read for a name only when the element itself yields null for it. For
            // example, if the instance gives 0 and the type gives 0.9, the 0 stops the `??`, fails
            // the test below, and the loop moves on to the next name without reading the type's
            // 0.9.
            foreach (BuiltInParameter builtIn in builtIns)
            {
                double? value = Parameters.Length(element, builtIn) ?? Parameters.Length(type, builtIn);
                // A comparison with a null nullable is false, so null, zero and negative values
                // all move on to the next name.
                if (value > 0) return value;
            }
            return null;
        }

        private static double? Thickness(HostObjAttributes type)
        {
            CompoundStructure structure = type?.GetCompoundStructure();
            if (structure == null) return null;
            // GetWidth is the total width of the structure's layers in internal units. A value
            // that is not positive becomes null.
            double width = structure.GetWidth();
            return width > 0 ? Si.M(width) : (double?)null;
        }

        internal JsonObject Details(Element element)
        {
            // Details starts from the summary form, so it has the same keys plus the extra ones
            // below.
            JsonObject json = Element(element);
            json.Set("parameters", Parameters.All(document, element));
            // The type is taken as a plain Element. When there is no type, "typeParameters" is an
            // empty list rather than null.
            Element type = document.GetElement(element.GetTypeId());
            json.Set("typeParameters", type == null ? new List<object>() : Parameters.All(document, type));
            // This overwrites any "host" set by Element and makes the key present, with null, for
            // elements that are not hosted.
            json.Set("host", (element as FamilyInstance)?.Host?.UniqueId);
            json.Set("materials", Materials(element));
            return json;
        }

        // The materials an element is made of, with their take-off quantities.
        private List<object> Materials(Element element)
        {
            List<object> materials = new List<object>();
            System.Collections.Generic.ICollection<ElementId> ids;
            // Passing false leaves paint materials out. If the call throws, the result is an empty
            // list.
            try { ids = element.GetMaterialIds(false); }
            catch (ApplicationException) { return materials; }

            foreach (ElementId id in ids)
            {
                Material material = document.GetElement(id) as Material;
                // Ids that do not resolve to a Material are skipped, so the list can be shorter
                // than ids.
                if (material == null) continue;
                JsonObject json = new JsonObject().Set("id", material.UniqueId).Set("name", material.Name);
                try
                {
                    // If the area or volume calls throw, the material stays in the list with only
                    // its id and name. Values that are not positive are left out.
                    double area = element.GetMaterialArea(id, false);
                    if (area > 0) json.Set("area", Si.M2(area));
                    double volume = element.GetMaterialVolume(id);
                    if (volume > 0) json.Set("volume", Si.M3(volume));
                }
                catch (ApplicationException) { }
                materials.Add(json);
            }
            return materials;
        }

        internal JsonObject Room(Room room)
        {
            bool placed = room.Location != null;
            bool enclosed = placed && room.Area > 0;
            // This uses the room's own Level, not LevelOf, so there is no parameter or owner-view
            // fallback here.
            Level level = room.Level;
            JsonObject json = new JsonObject()
                .Set("id", room.UniqueId)
                .Set("elementId", Ids.Value(room.Id))
                .Set("number", room.Number)
                .Set("name", Parameters.Text(room, BuiltInParameter.ROOM_NAME))
                .Set("level", level?.Name)
                .Set("levelId", level?.UniqueId);
            if (enclosed)
            {
                json.Set("area", Si.M2(room.Area));
                json.SetIfPresent("perimeter", Parameters.Length(room, BuiltInParameter.ROOM_PERIMETER));
                if (room.Volume > 0) json.Set("volume", Si.M3(room.Volume));
            }
            // Height is read even for unplaced or unenclosed rooms, and "placed" and "enclosed"
            // tell the consumer which case applies.
            json.SetIfPresent("height", Parameters.Length(room, BuiltInParameter.ROOM_HEIGHT));
            json.Set("placed", placed);
            json.Set("enclosed", enclosed);
            // Only an enclosed room has a boundary.
            json.Set("boundary", enclosed ? Boundary(room) : null);
            json.Set("department", Parameters.Text(room, BuiltInParameter.ROOM_DEPARTMENT));
            json.Set("occupancy", Parameters.Text(room, BuiltInParameter.ROOM_OCCUPANCY));
            return json;
        }

        // The bounding loops in metres, the largest one first, each as a run of 2D points.
        private static List<object> Boundary(Room room)
        {
            System.Collections.Generic.IList<System.Collections.Generic.IList<BoundarySegment>> loops;
            // Default boundary options are used. A throwing call or a null result gives a null
            // boundary.
            try { loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions()); }
            catch (ApplicationException) { return null; }
            if (loops == null) return null;

            List<List<Xy>> result = new List<List<Xy>>();
            foreach (System.Collections.Generic.IList<BoundarySegment> loop in loops)
            {
                List<Xy> points = new List<Xy>();
                foreach (BoundarySegment segment in loop)
                {
                    // Each segment ends where the next begins, so its last point is left
                    // to the next segment.
                    System.Collections.Generic.IList<XYZ> samples = segment.GetCurve().Tessellate();
                    // The last sample of every segment is dropped. A straight segment tessellates
                    // to its two end points and so adds only its start, and a rectangle of four
                    // lines gives four points.
                    for (int i = 0; i < samples.Count - 1; i++)
                    {
                        points.Add(new Xy(Si.M(samples[i].X), Si.M(samples[i].Y)));
                    }
                }
                // Loops with fewer than three points enclose no area and are discarded.
                if (points.Count >= 3) result.Add(points);
            }

            // Each point is written as a two-element [x, y] list in metres.
            return result
                .OrderByDescending(r => System.Math.Abs(Geometry.SignedArea(r)))   // largest first, whichever orientation it came in
                .Select(r => (object)r.Select(p => (object)new List<object> { p.X, p.Y }).ToList())
                .ToList();
        }

        internal JsonObject Type(ElementType type, ElementId defaultId)
        {
            JsonObject json = new JsonObject()
                .Set("id", type.UniqueId)
                .Set("elementId", Ids.Value(type.Id))
                .Set("category", TypeCategory(type))
                .Set("nativeCategory", Categories.Native(type))
                .Set("family", string.IsNullOrEmpty(type.FamilyName) ? null : type.FamilyName)
                .Set("name", type.Name)
                .Set("label", Label(type));

            // WallType is tested first because it is also a HostObjAttributes, and its thickness
            // comes from Width rather than the compound structure. Stacked wall types get layers
            // but no thickness.
            WallType wall = type as WallType;
            if (wall != null)
            {
                if (wall.Kind != WallKind.Stacked) json.Set("thickness", Si.M(wall.Width));
                json.Set("layers", Layers(wall));
            }
            else if (type is HostObjAttributes)
            {
                json.SetIfPresent("thickness", Thickness((HostObjAttributes)type));
                json.Set("layers", Layers((HostObjAttributes)type));
            }
            else if (type is FamilySymbol)
            {
                FamilySymbol symbol = (FamilySymbol)type;
                // The type's own size parameters.
                json.SetIfPresent("width", First(symbol, null, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.GENERIC_WIDTH, BuiltInParameter.CASEWORK_WIDTH));
                json.SetIfPresent("height", First(symbol, null, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.GENERIC_HEIGHT, BuiltInParameter.CASEWORK_HEIGHT));
                // This is the enum name of the family's placement type, or null when the symbol
                // has no family.
                json.Set("placement", symbol.Family?.FamilyPlacementType.ToString());
            }

            // When defaultId is invalid, no type is marked as the default.
            json.Set("isDefault", Ids.Valid(defaultId) && type.Id == defaultId);
            return json;
        }

        internal static string TypeCategory(ElementType type)
        {
            // The class tests come first, so these types get a fixed name whatever Categories.Of
            // would return for them.
            if (type is WallType) return "wall";
            if (type is FloorType) return "floor";
            if (type is CeilingType) return "ceiling";
            if (type is RoofType) return "roof";
            if (type is TextNoteType) return "text";
            if (type is DimensionType) return "dimension";
            if (type is FilledRegionType) return "shape";
            if (type is LevelType) return "level";
            if (type is GridType) return "grid";
            return Categories.Of(type);
        }

        private List<object> Layers(HostObjAttributes host)
        {
            List<object> layers = new List<object>();
            CompoundStructure structure = host.GetCompoundStructure();
            if (structure == null) return layers;

            // Layers appear in GetLayers order. Each has its thickness in metres and its function
            // as the enum name. The material is null when the layer's id is invalid or is not a
            // Material.
            foreach (CompoundStructureLayer layer in structure.GetLayers())
            {
                Material material = Ids.Valid(layer.MaterialId) ? document.GetElement(layer.MaterialId) as Material : null;
                layers.Add(new JsonObject()
                    .Set("material", material?.Name)
                    .Set("thickness", Si.M(layer.Width))
                    .Set("function", layer.Function.ToString()));
            }
            return layers;
        }

        internal static string Kind(Autodesk.Revit.DB.View view)
        {
            // For example, AreaPlan maps to "plan" and Walkthrough maps to "3d". Any view type not
            // listed, such as Legend, gives "other".
            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.AreaPlan:
                case ViewType.EngineeringPlan:
                    return "plan";
                case ViewType.CeilingPlan:
                    return "ceiling";
                case ViewType.Section:
                case ViewType.Detail:
                    return "section";
                case ViewType.Elevation:
                    return "elevation";
                case ViewType.ThreeD:
                case ViewType.Walkthrough:
                    return "3d";
                case ViewType.DrawingSheet:
                    return "sheet";
                case ViewType.Schedule:
                case ViewType.PanelSchedule:
                case ViewType.ColumnSchedule:
                    return "schedule";
                case ViewType.DraftingView:
                    return "drafting";
                default:
                    return "other";
            }
        }

        internal static JsonObject View(Autodesk.Revit.DB.View view)
        {
            return new JsonObject()
                .Set("id", view.UniqueId)
                .Set("elementId", Ids.Value(view.Id))
                .Set("name", view.Name)
                .Set("kind", Kind(view))
                .Set("level", view.GenLevel?.Name);
        }

        internal static JsonObject Level(Level level)
        {
            return new JsonObject()
                .Set("id", level.UniqueId)
                .Set("elementId", Ids.Value(level.Id))
                .Set("name", level.Name)
                .Set("elevation", Si.M(level.ProjectElevation));
        }

        // Parameters that name the level of an element whose LevelId is empty.
        private static readonly BuiltInParameter[] LevelParameters = new BuiltInParameter[]
        {
            BuiltInParameter.FAMILY_LEVEL_PARAM,
            BuiltInParameter.SCHEDULE_LEVEL_PARAM,
            BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
            BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.FAMILY_BASE_LEVEL_PARAM,
            BuiltInParameter.STAIRS_BASE_LEVEL_PARAM,
            BuiltInParameter.LEVEL_PARAM
        };
    }
}
