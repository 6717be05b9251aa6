/*
 * Answers the bridge's named commands against the running Revit session. Run switches on the
 * command name, calls the matching handler and wraps its JsonObject in an Ok envelope; an unknown
 * name raises UNKNOWN_COMMAND. Every handler except apply reads its parameters through Args and
 * calls RejectOthers before Open, so a bad parameter is reported before the document state is
 * checked, and status is the only handler that answers without an open project. The read handlers
 * gather elements, rooms, types or views through Lookup and collectors, sort most of them into a
 * fixed order and shape them with Forms. Show and Image change what the user sees: they may
 * activate a view, set the selection, isolate temporarily, zoom a plan window or export a PNG, and
 * the image path lifts a plan's crop inside a transaction group that is rolled back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlmeNex.Bridge;

namespace AlmeNex.Revit
{
    /// <summary>The commands behind the bridge. Every reply is one envelope.</summary>
    internal sealed class Commands
    {
        /// <summary>
        /// The Revit session every command reads from; the active document is fetched on each call
        /// rather than kept, so a command sees whichever project is active when it runs.
        /// </summary>
        private readonly UIApplication application;

        internal Commands(UIApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// Handlers return bare payloads and Run adds the envelope; failures are left to propagate
        /// as exceptions, BridgeException for refusals this class detects itself.
        /// </summary>
        internal JsonObject Run(string command, JsonObject parameters)
        {
            switch (command)
            {
                case "status": return Envelope.Ok(Status(parameters));
                case "selection": return Envelope.Ok(Selection(parameters));
                case "elements": return Envelope.Ok(Elements(parameters));
                case "details": return Envelope.Ok(Details(parameters));
                case "rooms": return Envelope.Ok(Rooms(parameters));
                case "types": return Envelope.Ok(Types(parameters));
                case "views": return Envelope.Ok(ViewList(parameters));
                case "show": return Envelope.Ok(Show(parameters));
                case "image": return Envelope.Ok(Image(parameters));
                case "apply":
                    // Apply needs both the UI document and the document, so the project check
                    // happens here, before the change set is parsed from the parameters.
                    var (ui, document) = Open();
                    return Envelope.Ok(new Apply(application, ui, document).Run(ChangeSet.Parse(parameters)));
                default: throw new BridgeException("UNKNOWN_COMMAND", $"unknown command '{command}'");
            }
        }

        /// <summary>
        /// Common guard for every command that needs a project: it returns the active UI document
        /// and its document together, or throws NO_DOCUMENT.
        /// </summary>
        private (UIDocument, Document) Open()
        {
            var ui = application.ActiveUIDocument;
            var document = ui?.Document;
            // A family document counts as no project; the message tells the family-editor case
            // apart from having nothing open.
            if (ui == null || document == null || document.IsFamilyDocument)
                throw new BridgeException(
                    "NO_DOCUMENT",
                    document != null && document.IsFamilyDocument
                        ? "a family is open in the family editor; open a project" : "no project is open in Revit");
            return (ui, document);
        }

        /// <summary>
        /// Built once from StepReader.All with createDimension removed, and reported by status as
        /// the operations this bridge accepts.
        /// </summary>
        internal static readonly IReadOnlyList<string> Operations = StepReader.All
            .Where(op => op != "createDimension").ToList();

        /// <summary>
        /// Takes no parameters, but RejectOthers still refuses any that are sent; product details
        /// and the command and operation lists are returned even when no project is open.
        /// </summary>
        private JsonObject Status(JsonObject parameters)
        {
            new Args(parameters).RejectOthers();
            var app = application.Application;
            var ui = application.ActiveUIDocument;
            var document = ui?.Document;
            // The document entry is null under the same conditions Open refuses, so a client can
            // read from status whether document commands will succeed.
            return new JsonObject()
                .Set("product", "revit")
                .Set("productVersion", app.VersionNumber)
                .Set("build", app.VersionBuild)
                .Set("language", app.Language.ToString())
                .Set("bridgeVersion", "1.0.3")
                .Set("protocol", 1)
                .Set("commands", Protocol.Commands.Cast<object>().ToList())
                .Set("operations", Operations.Cast<object>().ToList())
                .Set("document", ui == null || document == null || document.IsFamilyDocument ? null : DocumentInfo(ui, document));
        }

        /// <summary>
        /// Describes an open project for status: identity, file state, display units, active view,
        /// levels and the selection count.
        /// </summary>
        private static JsonObject DocumentInfo(UIDocument ui, Document document)
        {
            var units = document.GetUnits();
            // Units are read from the document's own length and area format options, so the names
            // reflect the project's display settings rather than Revit's internal feet.
            var lengthId = units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId().TypeId;
            var areaId = units.GetFormatOptions(SpecTypeId.Area).GetUnitTypeId().TypeId;
            // The imperial flag comes from the document's display unit system and is passed
            // alongside the two unit type ids.
            var display = UnitNames.From(lengthId, areaId, document.DisplayUnitSystem == DisplayUnit.IMPERIAL);
            var view = ui.ActiveView;
            return new JsonObject()
                .Set("id", DocumentIds.Of(document))
                .Set("title", document.Title)
                .Set("path", string.IsNullOrEmpty(document.PathName) ? null : document.PathName)
                .Set("workshared", document.IsWorkshared)
                .Set("modified", document.IsModified)
                .Set("readOnly", document.IsReadOnly)
                .Set("cloud", document.IsModelInCloud)
                .Set("units", display.ToJson())
                .Set("activeView", view == null ? null : Forms.View(view))
                .Set("levels", new Lookup(document).Levels().Select(l => (object)Forms.Level(l)).ToList())
                // The count of the user's current selection.
                .Set("selection", ui.Selection.GetElementIds().Count);
        }

        // --- Read ----------------------------------------------------------

        /// <summary>
        /// The user's current Revit selection, in the shape of the elements query.
        /// </summary>
        private JsonObject Selection(JsonObject parameters)
        {
            var args = new Args(parameters);
            // The limit defaults to 5000 and must lie in 1 to 5000; it caps only the returned
            // list, not the total.
            int limit = args.Integer("limit", 1, 5000) ?? 5000;
            args.RejectOthers();

            var (ui, document) = Open();
            var form = new Forms(document);
            // Ids in the selection that no longer resolve to an element are dropped, and the rest
            // are ordered by numeric id so repeated calls list them the same way.
            var elements = ui.Selection.GetElementIds()
                .Select(document.GetElement).Where(e => e != null)
                .OrderBy(e => Ids.Value(e.Id)).ToList();
            // The total counts every resolved selected element, so with 7000 selected and the
            // default limit the reply says 7000 but lists 5000.
            return new JsonObject()
                .Set("total", elements.Count)
                .Set("elements", elements.Take(limit).Select(e => (object)form.Element(e)).ToList());
        }

        /// <summary>
        /// Filters model elements by category, level and text, or resolves an explicit id list,
        /// then pages the id-sorted matches with offset and limit.
        /// </summary>
        private JsonObject Elements(JsonObject parameters)
        {
            var args = new Args(parameters);
            // Category names are checked against Protocol.Categories, and no more names than that
            // list holds are accepted.
            var categories = args.Strings("categories", Protocol.Categories.Count, Protocol.Categories);
            string levelName = args.Text("level");
            string needle = args.Text("text");
            var targets = args.Strings("ids", 5000);
            int limit = args.Integer("limit", 1, 5000) ?? 5000;
            // An offset past the end is not an error: Skip yields an empty page while total still
            // reports every match.
            int offset = args.Integer("offset", 0, int.MaxValue) ?? 0;
            args.RejectOthers();

            var (_, document) = Open();
            var find = new Lookup(document);
            var form = new Forms(document);
            var level = levelName == null ? null : find.Level(levelName, "params");

            IEnumerable<Element> source;
            // Given ids bypass the collector, so category filtering for them rests only on the
            // wanted check below; ids that do not resolve are dropped silently here, unlike
            // details and show, which report them.
            if (targets != null)
                source = targets.Select(find.Element).Where(e => e != null);
            else
            {
                var collector = new FilteredElementCollector(document).WhereElementIsNotElementType();
                // A null or empty category list means no category filter at all.
                var bics = categories == null || categories.Count == 0 ? null : Categories.For(categories);
                if (bics != null)
                {
                    // The names were accepted but map to no built-in category, so nothing can
                    // match and an empty first page is returned at once.
                    if (bics.Count == 0)
                        return new JsonObject().Set("total", 0).Set("offset", offset).Set("elements", new List<object>());
                    collector = collector.WherePasses(new ElementMulticategoryFilter(bics));
                }
                source = collector;
            }

            // The collector filter works on built-in categories; this set checks each element's
            // own protocol category name as well, and it is the only category filter for the id
            // path.
            var wanted = categories == null || categories.Count == 0 ? null : new HashSet<string>(categories, StringComparer.Ordinal);
            var matched = new List<Element>();
            var seen = new HashSet<long>();
            foreach (var element in source)
            {
                // The seen set keeps a repeated id in the ids list from producing the same element
                // twice.
                if (!Categories.IsListed(element) || !seen.Add(Ids.Value(element.Id))) continue;
                if (wanted != null && !wanted.Contains(Categories.Of(element))) continue;
                // An element whose level cannot be found yields null, which never equals the
                // requested level's id, so it is excluded whenever a level is given.
                if (level != null && form.LevelOf(element)?.Id != level.Id) continue;
                // The text test runs last because it reads names and parameters, the costliest
                // check in the loop.
                if (needle != null && !Matches(document, element, needle)) continue;
                matched.Add(element);
            }
            // Deterministic order: Revit's collectors are not promised one.
            matched.Sort((a, b) => Ids.Value(a.Id).CompareTo(Ids.Value(b.Id)));
            return new JsonObject()
                .Set("total", matched.Count)
                .Set("offset", offset)
                .Set("elements", matched.Skip(offset).Take(limit).Select(e => (object)form.Element(e)).ToList());
        }

        // A name Revit raises on is a non-match, never a command failure.
        private static bool Matches(Document document, Element element, string text)
        {
            // Matching tries the element name, then its Mark parameter, then its type's label; the
            // first hit wins.
            string identity;
            try { identity = element.Name; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { identity = null; }
            // The local Contains below compares case-insensitively under the current culture, so
            // "door" matches "Single Door".
            if (Contains(identity)) return true;
            if (Contains(Parameters.Text(element, BuiltInParameter.ALL_MODEL_MARK))) return true;
            // Elements without a type give an id that resolves to nothing, and the pattern test
            // then fails instead of throwing.
            return document.GetElement(element.GetTypeId()) is ElementType type
                && Contains(Forms.Label(type));

            bool Contains(string value)
                => value != null && value.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns full details for up to 500 ids and lists separately the ids that resolve to no
        /// element, echoed as sent.
        /// </summary>
        private JsonObject Details(JsonObject parameters)
        {
            var args = new Args(parameters);
            // Ids are requested as a required argument, and an empty list is refused here so a
            // reply always concerns at least one element.
            var ids = args.Strings("ids", 500, null, true);
            if (ids.Count == 0) throw args.Bad("ids", "must name 1 to 500 elements");
            args.RejectOthers();

            var (_, document) = Open();
            var find = new Lookup(document);
            var form = new Forms(document);
            var found = new List<object>();
            var missing = new List<object>();
            // Found elements keep the request's order; there is no sort in this handler.
            foreach (var id in ids)
            {
                var element = find.Element(id);
                if (element == null) { missing.Add(id); continue; }
                found.Add(form.Details(element));
            }
            return new JsonObject().Set("elements", found).Set("missing", missing);
        }

        /// <summary>
        /// Lists every placed room, optionally on one named level, ordered by level elevation and
        /// then room number.
        /// </summary>
        private JsonObject Rooms(JsonObject parameters)
        {
            var args = new Args(parameters);
            string levelName = args.Text("level");
            args.RejectOthers();

            var (_, document) = Open();
            var level = levelName == null ? null : new Lookup(document).Level(levelName, "params");
            var form = new Forms(document);
            // A room whose Level is null sorts as elevation 0; numbers compare case-insensitively
            // as text, so "10" comes before "2".
            var rooms = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>()
                .Where(r => level == null || r.LevelId == level.Id)
                // Elevation then number — the order drawings read.
                .OrderBy(r => r.Level?.ProjectElevation ?? 0).ThenBy(r => r.Number, StringComparer.CurrentCultureIgnoreCase)
                .Select(r => (object)form.Room(r)).ToList();
            return new JsonObject().Set("rooms", rooms);
        }

        /// <summary>The actual vocabulary of this project.</summary>
        private JsonObject Types(JsonObject parameters)
        {
            // Lists the element types available in the project for the requested categories, or
            // for a fixed default set of sixteen.
            var args = new Args(parameters);
            var categories = args.Strings("categories", Protocol.Categories.Count, Protocol.Categories);
            args.RejectOthers();

            var (_, document) = Open();
            var find = new Lookup(document);
            var form = new Forms(document);
            // Only names Args accepted from Protocol.Categories arrive here; a name TypesOf does
            // not know simply contributes no rows.
            var list = categories != null && categories.Count > 0
                ? categories.ToArray()
                : new[] { "wall", "floor", "ceiling", "roof", "door", "window", "column", "beam",
                    "stair", "railing", "object", "text", "dimension", "shape", "level", "grid" };

            // One row per type, each once — a type two categories list is
            // named once.
            var types = new List<object>();
            // Type ids already emitted, shared across all categories of this request; the first
            // category to list a type claims it.
            var seen = new HashSet<long>();
            // Default-type answers cached for this request only, keyed by category id or by the
            // offset group key computed in DefaultFor.
            var defaults = new Dictionary<long, ElementId>();
            foreach (var category in list)
                foreach (var type in TypesOf(find, category).OrderBy(Forms.Label, StringComparer.CurrentCultureIgnoreCase))
                {
                    // Types come out label-sorted within each category, and categories keep the
                    // order of the list above.
                    if (!seen.Add(Ids.Value(type.Id))) continue;
                    types.Add(form.Type(type, DefaultFor(document, type, defaults)));
                }
            return new JsonObject().Set("types", types);
        }

        /// <summary>The types Revit keeps per category.</summary>
        internal static IReadOnlyList<ElementType> TypesOf(Lookup find, string category) => category switch
        {
            "wall" => find.OfClass<WallType>(),
            // Foundation slabs are left out.
            "floor" => find.OfClass<FloorType>()
                .Where(t => !((FloorType)t).IsFoundationSlab).ToList(),
            "ceiling" => find.OfClass<CeilingType>(),
            "roof" => find.OfClass<RoofType>(),
            "door" => find.Symbols(BuiltInCategory.OST_Doors),
            "window" => find.Symbols(BuiltInCategory.OST_Windows),
            "column" => find.Symbols(BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns),
            "beam" => find.Symbols(BuiltInCategory.OST_StructuralFraming),
            "object" => find.Symbols(Categories.ObjectCategories),
            "stair" => find.OfClass<StairsType>(),
            "railing" => find.OfClass<RailingType>(),
            "text" => find.OfClass<TextNoteType>(),
            "dimension" => find.OfClass<DimensionType>(),
            "shape" => find.OfClass<FilledRegionType>(),
            "level" => find.OfClass<LevelType>(),
            "grid" => find.OfClass<GridType>(),
            _ => Array.Empty<ElementType>(),
        };

        /// <summary>Revit's own default type for the kind, or an invalid id.</summary>
        private static ElementId DefaultFor(
            Document document, ElementType type, Dictionary<long, ElementId> cache)
        {
            // A family type's default is its category's; Revit answers per
            // category.
            if (type is FamilySymbol inFamily && inFamily.Category != null)
            {
                // Family types of one category share one answer, so with twenty door types Revit
                // is asked only once.
                long key = Ids.Value(inFamily.Category.Id);
                if (!cache.TryGetValue(key, out var answered))
                {
                    // A Revit refusal is cached as an invalid id, so the same category is not
                    // asked again in this request.
                    try { answered = document.GetDefaultFamilyTypeId(inFamily.Category.Id); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { answered = ElementId.InvalidElementId; }
                    cache[key] = answered;
                }
                return answered;
            }
            // System types ask for their type group's default.
            ElementTypeGroup? group = type switch
            {
                WallType => ElementTypeGroup.WallType,
                FloorType => ElementTypeGroup.FloorType,
                CeilingType => ElementTypeGroup.CeilingType,
                RoofType => ElementTypeGroup.RoofType,
                TextNoteType => ElementTypeGroup.TextNoteType,
                FilledRegionType => ElementTypeGroup.FilledRegionType,
                LevelType => ElementTypeGroup.LevelType,
                GridType => ElementTypeGroup.GridType,
                StairsType => ElementTypeGroup.StairsType,
                RailingType => ElementTypeGroup.StairsRailingType,
                DimensionType => ElementTypeGroup.LinearDimensionType,
                _ => (ElementTypeGroup?)null,
            };
            // Types outside the switch, such as family types without a category, get an invalid id
            // meaning no default.
            if (group == null) return ElementId.InvalidElementId;
            // Group answers share the cache with category answers; the key is built from the enum
            // value, so a group value of 3 gives -1000003.
            long groupKey = -1000000L - (int)group.Value;
            if (!cache.TryGetValue(groupKey, out var found))
            {
                try { found = document.GetDefaultElementTypeId(group.Value); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { found = ElementId.InvalidElementId; }
                cache[groupKey] = found;
            }
            return found;
        }

        /// <summary>
        /// Lists the views Lookup offers, grouped by their kind string and then by name ignoring
        /// case.
        /// </summary>
        private JsonObject ViewList(JsonObject parameters)
        {
            new Args(parameters).RejectOthers();
            var (_, document) = Open();
            var find = new Lookup(document);
            // The kind compares ordinally and the name with the current culture ignoring case, so
            // the order is stable for one culture.
            var views = find.Views()
                .OrderBy(v => Forms.Kind(v), StringComparer.Ordinal)
                .ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(v => (object)Forms.View(v)).ToList();
            return new JsonObject().Set("views", views);
        }

        /// <summary>
        /// Makes a finding visible, and makes any earlier isolation go away. The optional view
        /// is activated first, also for "clear".
        /// </summary>
        private JsonObject Show(JsonObject parameters)
        {
            // Action must be one of four words and is required; ids are optional only for clear.
            var args = new Args(parameters);
            var ids = args.Strings("ids", 5000);
            string action = args.OneOf("action", new[] { "select", "zoom", "isolate", "clear" }, true)!;
            string viewName = args.Text("view");
            args.RejectOthers();
            // For example action "zoom" with no ids fails here with the message "are needed to
            // zoom", before Revit is touched.
            if (action != "clear" && (ids == null || ids.Count == 0))
                throw args.Bad("ids", $"are needed to {action}");

            var (ui, document) = Open();
            var find = new Lookup(document);
            // The view is activated before anything else, so the action below applies to it and
            // the reply reports it.
            if (viewName != null) Activate(ui, ResolveView(ui, document, find, viewName, "params"));

            var found = new List<ElementId>();
            var missing = new List<object>();
            // For clear with no ids the loop runs over an empty list and reports zero shown.
            foreach (var id in ids ?? new List<string>())
            {
                var element = find.Element(id);
                if (element == null) { missing.Add(id); continue; }
                found.Add(element.Id);
            }

            // Even after a successful activation the active view is read back, and its absence is
            // refused with READ_ONLY.
            var view = ui.ActiveView
                ?? throw new BridgeException("READ_ONLY", "Revit has no active view");
            switch (action)
            {
                case "select":
                    ui.Selection.SetElementIds(found);
                    break;
                case "zoom":
                    // Zoom without a selection highlight is invisible exactly
                    // where the user looks: the finding stays selected.
                    ui.Selection.SetElementIds(found);
                    if (found.Count > 0)
                    {
                        // A plan zooms to the elements' bounds projected into
                        // the view plane.
                        if (view is ViewPlan) ZoomPlan(ui, document, view, found);
                        else ui.ShowElements(found);
                    }
                    break;
                case "isolate":
                    // An empty finding skips isolation, leaving the view as it was rather than
                    // isolating nothing.
                    if (found.Count > 0) Temporarily(document, () => view.IsolateElementsTemporary(found));
                    break;
                case "clear":
                    // Clear empties the selection first and then ends temporary hide or isolate
                    // only if that mode is on.
                    ui.Selection.SetElementIds(new List<ElementId>());
                    if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                        Temporarily(document, () => view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
                    break;
            }
            return new JsonObject()
                .Set("shown", found.Count)
                .Set("missing", missing)
                .Set("view", ui.ActiveView == null ? null : Forms.View(ui.ActiveView));
        }

        /// <summary>
        /// Zooms the open plan window to the elements' bounding boxes,
        /// projected onto the view's right and up directions and padded.
        /// </summary>
        private static void ZoomPlan(
            UIDocument ui, Document document, View view, IReadOnlyList<ElementId> ids)
        {
            // Zooming needs the UI window of the plan; a view that is active but has no open
            // window is refused.
            var visible = ui.GetOpenUIViews().FirstOrDefault(candidate => candidate.ViewId == view.Id)
                ?? throw new BridgeException(
                    "FAILED",
                    $"The active plan view '{view.Name}' has no open window.");
            // Origin, right and up define the view plane; each corner is expressed as offsets
            // along right and up from the origin.
            var origin = view.Origin;
            var right = view.RightDirection;
            var up = view.UpDirection;
            var projected = new List<Xy>();
            foreach (var id in ids)
            {
                var element = document.GetElement(id);
                // The box in this view is preferred, with the model box as fallback; elements with
                // neither are skipped.
                var box = element?.get_BoundingBox(view) ?? element?.get_BoundingBox(null);
                if (box == null) continue;
                // The three low bits of the corner index pick min or max per axis, e.g. corner 5
                // (binary 101) is Max.X, Min.Y, Max.Z, so all eight box corners are covered.
                for (int corner = 0; corner < 8; corner++)
                {
                    var point = new XYZ(
                        (corner & 1) == 0 ? box.Min.X : box.Max.X,
                        (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
                        (corner & 4) == 0 ? box.Min.Z : box.Max.Z);
                    // The box's own transform moves each corner into model coordinates before it
                    // is measured from the view origin.
                    var model = box.Transform.OfPoint(point) - origin;
                    projected.Add(new Xy(Si.M(model.DotProduct(right)), Si.M(model.DotProduct(up))));
                }
            }
            // Only when every element lacked a box is this an error; a partial set still zooms to
            // what has bounds.
            if (projected.Count == 0)
                throw BridgeException.NotFound("The selected elements have no bounding box for plan zoom.");
            // Geometry.PaddedViewBounds gives two points, used below as the opposite corners of
            // the zoom rectangle.
            var bounds = Geometry.PaddedViewBounds(projected);
            XYZ Point(Xy point) => origin + right * Si.Ft(point.X) + up * Si.Ft(point.Y);
            // The plane points are turned back into model points along right and up from the
            // origin, then the window is zoomed to that rectangle.
            visible.ZoomAndCenterRectangle(Point(bounds[0]), Point(bounds[1]));
            ui.RefreshActiveView();
        }

        /// <summary>
        /// Runs a temporary view change, in a transaction of its own when
        /// Revit refuses it outside one.
        /// </summary>
        private static void Temporarily(Document document, Action change)
        {
            // The change is tried first without a transaction; only when Revit raises
            // ModificationOutsideTransactionException is it run again inside one.
            try { change(); }
            catch (Autodesk.Revit.Exceptions.ModificationOutsideTransactionException)
            {
                // The retry commits its own transaction, so the view change becomes part of the
                // document's undo history.
                using (var transaction = new Transaction(document, "AlmeNex: show"))
                {
                    transaction.Start();
                    change();
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// "active" is whatever Revit has open; "3d" names a 3D view — the
        /// open one if 3D, else the first non-template; anything else is a
        /// listed view by name.
        /// </summary>
        private static View ResolveView(UIDocument ui, Document document, Lookup find, string name, string where)
        {
            // "active" and "3d" are reserved words checked before any view-name lookup, so a view
            // literally named "3d" cannot be reached by name.
            if (name == "active")
                return ui.ActiveView ?? throw BridgeException.NotFound(where + ": Revit has no active view");
            if (name == "3d")
                return ThreeD(ui, document) ?? throw BridgeException.NotFound(where + ": the project has no 3D view; open one in Revit");
            return find.View(name, where);
        }

        /// <summary>
        /// Returns null when the project has no non-template 3D view; ResolveView turns that into a
        /// not-found error.
        /// </summary>
        private static View ThreeD(UIDocument ui, Document document)
        {
            // An active non-template 3D view wins, even a perspective one.
            if (ui.ActiveView is View3D open && !open.IsTemplate) return open;
            var all = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate).ToList();
            // Otherwise the preference is an orthographic view whose name starts with "{", then
            // any orthographic view, then any 3D view at all.
            return all.FirstOrDefault(v => !v.IsPerspective && v.Name.StartsWith("{", StringComparison.Ordinal)) // {3D}
                ?? all.FirstOrDefault(v => !v.IsPerspective)
                ?? all.FirstOrDefault();
        }

        /// <summary>Make the named view one Revit displays, for a view command.</summary>
        private static void Activate(UIDocument ui, View view)
        {
            // Activation is skipped when the view is already active, so no Revit call is made in
            // that case.
            if (ui.ActiveView != null && ui.ActiveView.Id == view.Id) return;
            try { ui.ActiveView = view; }
            catch (Autodesk.Revit.Exceptions.ApplicationException error)
            {
                throw new BridgeException("FAILED",
                    $"Revit could not open the view '{view.Name}': {error.Message}");
            }
        }

        /// <summary>
        /// Exports one view as a PNG and returns it base64-encoded with its pixel size and the
        /// view's description.
        /// </summary>
        private JsonObject Image(JsonObject parameters)
        {
            var args = new Args(parameters);
            string viewName = args.Text("view") ?? "active";
            // The width must lie between 200 and 2400 pixels and defaults to 1600; only the
            // horizontal size is fixed, and the height follows from the view.
            int size = args.Integer("width", 200, 2400) ?? 1600;
            args.RejectOthers();

            var (ui, document) = Open();
            var view = ResolveView(ui, document, new Lookup(document), viewName, "params");
            if (!view.CanBePrinted)
                throw new BridgeException("READ_ONLY", $"the view '{view.Name}' cannot be exported as an image");

            // Each export gets its own temporary folder named with a fresh GUID, so the newest-PNG
            // search below sees only this export's files.
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "almenex-image-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            try
            {
                // FitToPage with a horizontal fit direction makes PixelSize the image width; PNG
                // is set for both hidden-line and shaded views.
                var options = new ImageExportOptions
                {
                    ZoomType = ZoomFitType.FitToPage, PixelSize = size, FitDirection = FitDirectionType.Horizontal,
                    FilePath = System.IO.Path.Combine(folder, "view"), HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG, ImageResolution = ImageResolution.DPI_150,
                    ExportRange = ExportRange.SetOfViews,
                };
                ExportImage(ui, document, view, options);
                // Revit names the file itself: the newest PNG is the export.
                var newest = System.IO.Directory.GetFiles(folder, "*.png")
                    .OrderByDescending(System.IO.File.GetLastWriteTimeUtc).FirstOrDefault();
                // A missing file becomes FAILED instead of letting ReadAllBytes throw on a null
                // path.
                var bytes = System.IO.File.ReadAllBytes(
                    newest ?? throw new BridgeException("FAILED", "Revit exported no image"));
                int[] pngSize;
                // The width and height are read from the exported bytes, and bytes PngSize rejects
                // are reported as FAILED.
                try { pngSize = Geometry.PngSize(bytes); }
                catch (ArgumentException reason) { throw new BridgeException("FAILED", "Revit exported no PNG: " + reason.Message); }
                return new JsonObject().Set("png", Convert.ToBase64String(bytes)).Set("width", pngSize[0]).Set("height", pngSize[1]).Set("view", Forms.View(view));
            }
            finally
            {
                // The folder is removed on every path; IO and access errors while deleting are
                // swallowed so they never replace the command's real result or error.
                try { System.IO.Directory.Delete(folder, true); }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Chooses how Revit exports: a single view by id, the current visible region, or that
        /// region with the crop lifted for the duration of the export.
        /// </summary>
        private static void ExportImage(
            UIDocument ui, Document document, View view, ImageExportOptions options)
        {
            // Unless the active plan has a selection, the view is exported as
            // a set of one view.
            if (!(view is ViewPlan)
                || ui.ActiveView?.Id != view.Id
                || ui.Selection.GetElementIds().Count == 0)
            {
                // This call narrows the export to the single view.
                options.SetViewsAndSheets(new List<ElementId> { view.Id });
                document.ExportImage(options);
                return;
            }
            // This path is reached only for the active plan with a selection, which is exported as
            // the visible region of the current view instead of as a set of one view.
            options.ExportRange = ExportRange.VisibleRegionOfCurrentView;
            // Without an active crop, the visible region can be exported as it stands, with no
            // document change.
            if (!view.CropBoxActive)
            {
                document.ExportImage(options);
                return;
            }
            // A cropped plan is exported with its crop lifted for the export
            // only; the group's rollback restores it.
            var cropActive = view.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION_VISIBLE);
            // The crop-visibility parameter is read only to check that the view's crop can be
            // edited before anything starts.
            if (document.IsReadOnly || cropActive == null || cropActive.IsReadOnly)
                throw new BridgeException(
                    "READ_ONLY",
                    $"The crop of view '{view.Name}' is read-only; use a plan view with an editable crop.");
            // The open window is needed both to read the current zoom and to reapply it after the
            // crop changes.
            var open = ui.GetOpenUIViews()
                .FirstOrDefault(candidate => candidate.ViewId == view.Id)
                ?? throw new BridgeException(
                    "FAILED",
                    $"The active plan view '{view.Name}' has no open window.");
            // GetZoomCorners is expected to give exactly two points, the corners reused for every
            // ZoomAndCenterRectangle call below.
            var zoom = open.GetZoomCorners();
            if (zoom.Count != 2)
                throw new BridgeException("FAILED", "Revit did not return the plan view's zoom rectangle.");
            // The group wraps the crop change so that rolling it back restores the crop and leaves
            // no entry in the undo history.
            using (var group = new TransactionGroup(document, "AlmeNex: image crop"))
            {
                if (group.Start() != TransactionStatus.Started)
                    throw new BridgeException("FAILED", "Revit did not start the temporary image crop.");
                try
                {
                    using (var transaction = new Transaction(document, "AlmeNex: image crop"))
                    {
                        // Failures are gathered instead of shown in a dialog, so any error after
                        // commit is treated as a failed crop change.
                        var failures = new FailureCollector();
                        var handling = transaction.GetFailureHandlingOptions();
                        handling.SetFailuresPreprocessor(failures);
                        handling.SetForcedModalHandling(false);
                        handling.SetClearAfterRollback(true);
                        transaction.SetFailureHandlingOptions(handling);
                        if (transaction.Start() != TransactionStatus.Started)
                            throw new BridgeException("FAILED", "Revit did not open the temporary crop change.");
                        // Only the crop is switched off; the export range and zoom stay as set
                        // above.
                        view.CropBoxActive = false;
                        // A commit that reports success but records errors is still refused, and
                        // the finally block below rolls the group back.
                        if (transaction.Commit() != TransactionStatus.Committed || failures.Errors.Count > 0)
                            throw new BridgeException("FAILED", "Revit did not disable the crop for the image.");
                    }
                    // Zooming the open window is what positions Revit's
                    // visible region; a property change alone leaves the
                    // user's smaller, cropped zoom in force.
                    open.ZoomAndCenterRectangle(zoom[0], zoom[1]);
                    ui.RefreshActiveView();
                    document.ExportImage(options);
                }
                finally
                {
                    // Restore the crop on every path.
                    try
                    {
                        // Rollback runs only while the group is still started; any other status
                        // means it has already ended.
                        if (group.GetStatus() == TransactionStatus.Started
                            && group.RollBack() != TransactionStatus.RolledBack)
                            throw new BridgeException("FAILED", "Revit did not restore the crop after the image.");
                        // Checked after the rollback so an export never leaves the view uncropped
                        // without an error being raised.
                        if (!view.CropBoxActive)
                            throw new BridgeException("FAILED", "Revit left the image crop disabled after rollback.");
                    }
                    finally
                    {
                        // Revert the temporary zoom even if the rollback raised.
                        open.ZoomAndCenterRectangle(zoom[0], zoom[1]);
                        // The refresh makes the restored zoom visible in the window at once.
                        ui.RefreshActiveView();
                    }
                }
            }
        }
    }
}
