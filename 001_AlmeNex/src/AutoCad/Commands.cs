/*
 * Answers bridge commands against the active AutoCAD drawing. Run maps each command name to a
 * handler, and Bridge.Envelope.Ok wraps the handler's JSON result. Handlers check their parameters
 * with Bridge.Args and call RejectOthers before they touch the drawing. Database work runs inside
 * open-close transactions started by Read or directly, using Lookup to resolve spaces and handles
 * and Forms to shape JSON. Show and Image change what the person sees, so they lock the document
 * for writing and may switch the current layout; Image switches back to the layout it left.
 * Selection and Elements order objects by space order, then handle, so paging is stable.
 */
namespace AlmeNex.AutoCad;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Its only instance state is the fault log that status reports; each handler fetches the active
/// document itself when it is called.
/// </summary>
internal sealed class Commands
{
    readonly Drawing.FaultLog faults;

    internal Commands(Drawing.FaultLog faults)
    {
        this.faults = faults;
    }

    /// <summary>
    /// Dispatches on the exact, case-sensitive command name. Apply alone builds its worker here,
    /// from the open document and the parameters parsed into a drawing set.
    /// </summary>
    internal Bridge.JsonObject Run(string command, Bridge.JsonObject parameters)
    {
        switch (command)
        {
            case "status":
                return Bridge.Envelope.Ok(Status(parameters));
            case "selection":
                return Bridge.Envelope.Ok(Selection(parameters));
            case "elements":
                return Bridge.Envelope.Ok(Elements(parameters));
            case "details":
                return Bridge.Envelope.Ok(Details(parameters));
            case "types":
                return Bridge.Envelope.Ok(Types(parameters));
            case "views":
                return Bridge.Envelope.Ok(Views(parameters));
            case "show":
                return Bridge.Envelope.Ok(Show(parameters));
            case "image":
                return Bridge.Envelope.Ok(Image(parameters));
            case "apply":
                // Open runs before Parse, because the receiver is built before the argument is
                // evaluated, so with no drawing open the error is NO_DOCUMENT even for bad
                // parameters.
                return Bridge.Envelope.Ok(new Apply(Open()).Run(Drawing.DrawingSet.Parse(parameters)));
            case "rooms":
                // rooms is reported with the same code as an unknown command, but the message
                // points to elements and their area quantities.
                throw new Bridge.BridgeException("UNKNOWN_COMMAND", "a drawing has no rooms; AlmeNex reads room areas as closed polylines or hatches (elements, quantities.area)");
            default:
                throw new Bridge.BridgeException("UNKNOWN_COMMAND", "unknown command '" + command + "'");
        }
    }

    /// <summary>
    /// Used by every handler that needs a drawing; status reads MdiActiveDocument itself and
    /// reports a null document instead of failing.
    /// </summary>
    static Document Open()
    {
        Document document = AcApplication.DocumentManager.MdiActiveDocument;
        if (document == null) throw new Bridge.BridgeException("NO_DOCUMENT", "no drawing is open in AutoCAD");
        return document;
    }

    /// <summary>
    /// Document.Name can be a full path, and only the file part is returned. The whole name is kept
    /// when the file part is empty, such as a name ending in a separator, and a null name yields an
    /// empty string.
    /// </summary>
    internal static string Title(Document document)
    {
        string full = document.Name ?? "";
        string name = Path.GetFileName(full);
        return string.IsNullOrEmpty(name) ? full : name;
    }

    /// <summary>
    /// Passes INSUNITS and MEASUREMENT as their integer codes and LUNITS unchanged; the paper size
    /// fields are filled in later, only by DocumentInfo.
    /// </summary>
    internal static Drawing.UnitState Units(Database database)
    {
        return Drawing.DrawingUnits.Describe((int)database.Insunits, database.Lunits, (int)database.Measurement);
    }

    /// <summary>
    /// Returns the raw system-variable value boxed as object; callers convert it with the invariant
    /// culture or cast it to string.
    /// </summary>
    static object Variable(string name)
    {
        return AcApplication.GetSystemVariable(name);
    }

    /// <summary>
    /// A nonzero BLOCKEDITOR means the block editor is open; a nonempty REFEDITNAME means a
    /// reference is being edited in place. The block editor is checked first when both hold, and
    /// null means neither.
    /// </summary>
    static string Editing()
    {
        if (Convert.ToInt32(Variable("BLOCKEDITOR"), CultureInfo.InvariantCulture) != 0) return "blockEditor";
        string reference = Variable("REFEDITNAME") as string;
        if (reference != null && reference.Length > 0) return "refedit";
        return null;
    }

    // Refuses while a block editor or an in-place reference edit is open.
    internal static void RefuseEditing(Document document)
    {
        // Both cases are reported with the NO_DOCUMENT code, and each message names the drawing
        // and the command that ends the edit.
        string editing = Editing();
        if (editing == "blockEditor")
            throw new Bridge.BridgeException("NO_DOCUMENT", "the block editor is open in '" + Title(document) + "'; close it (BCLOSE) and AlmeNex draws in the drawing");
        if (editing == "refedit")
            throw new Bridge.BridgeException("NO_DOCUMENT", "a reference is being edited in place in '" + Title(document) + "'; save or discard it (REFCLOSE) first");
    }

    /// <summary>
    /// Commits after the callback returns. If the callback throws, the transaction is disposed
    /// without a commit and the exception propagates. The callback should return plain values or
    /// JSON, because the transaction ends when Read returns.
    /// </summary>
    static T Read<T>(Document document, Func<Transaction, T> read)
    {
        using (OpenCloseTransaction transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            T result = read(transaction);
            transaction.Commit();
            return result;
        }
    }

    /// <summary>
    /// Works without an open drawing, and document is then null. It lists the dialect's commands
    /// and operations as plain objects and adds faults only when the log returns a report.
    /// </summary>
    Bridge.JsonObject Status(Bridge.JsonObject parameters)
    {
        new Bridge.Args(parameters, "params").RejectOthers();
        Document document = AcApplication.DocumentManager.MdiActiveDocument;
        Bridge.JsonObject status = new Bridge.JsonObject()
            .Set("product", "autocad")
            .Set("productVersion", Host.ProductVersion())
            .Set("productName", HostApplicationServices.Current.Product)
            .Set("build", AcApplication.Version.ToString())
            .Set("language", Language())
            .Set("bridgeVersion", "1.0.0")
            .Set("protocol", 1)
            .Set("commands", new List<object>(Drawing.Dialect.Commands.Cast<object>()))
            .Set("operations", new List<object>(Drawing.Dialect.Operations.Cast<object>()))
            .Set("document", document == null ? null : DocumentInfo(document));
        Bridge.JsonObject report = faults.Report();
        return report == null ? status : status.Set("faults", report);
    }

    /// <summary>
    /// ProductLcid gives AutoCAD's language; an LCID that .NET does not know yields null instead of
    /// an error.
    /// </summary>
    static string Language()
    {
        try
        {
            return CultureInfo.GetCultureInfo(SystemObjects.DynamicLinker.ProductLcid).Name;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the selection count and DBMOD before the transaction opens. revision is the DBMOD
    /// value, with -readonly appended for a read-only document, e.g. 12-readonly.
    /// </summary>
    static Bridge.JsonObject DocumentInfo(Document document)
    {
        Database database = document.Database;
        Drawing.UnitState units = Units(database);
        int selection = Selected(document).Length;
        int changes = Convert.ToInt32(Variable("DBMOD"), CultureInfo.InvariantCulture);
        return Read(document, (Transaction transaction) =>
        {
            Lookup find = new Lookup(database, transaction);
            List<Space> spaces = find.Spaces;
            // layouts is reported as null rather than as an empty list when the drawing has only
            // model space.
            bool anyNamedLayout = false;
            foreach (Space space in spaces)
            {
                if (!space.IsModel) { anyNamedLayout = true; break; }
            }
            // The paper is that of the layout in front, or of the first layout while Model is in front.
            Space sheet = Enumerable.FirstOrDefault(spaces, (space) => !space.IsModel && space.Name == LayoutManager.Current.CurrentLayout)
                ?? Enumerable.FirstOrDefault(spaces, (space) => !space.IsModel);
            // With no paper layout at all, the paper width and height stay unset and the paper
            // name is null.
            if (sheet != null)
            {
                // PlotPaperSize is in millimetres, so it goes straight into the millimetre fields
                // of the unit state.
                Point2d paper = ((Layout)transaction.GetObject(sheet.Layout, OpenMode.ForRead)).PlotPaperSize;
                units.PaperWidthMm = paper.X;
                units.PaperHeightMm = paper.Y;
            }
            // timestamp is the time of this call in UTC, not the file time. scale.value is the
            // inverse of DIMSCALE, e.g. DIMSCALE 50 gives 0.02. Each layout is marked as front or
            // not, and as the current space or not.
            return new Bridge.JsonObject()
                .Set("name", Title(document))
                .Set("id", DocumentIds.Of(document))
                .Set("path", database.Filename)
                .Set("timestamp", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                .Set("revision", changes.ToString(CultureInfo.InvariantCulture) + (document.IsReadOnly ? "-readonly" : ""))
                .Set("saved", !database.Dirty)
                .Set("selection", selection)
                .Set("units", units.ToJson())
                .Set("paper", new Bridge.JsonObject()
                    .Set("name", units.PaperWidthMm.HasValue ? Drawing.DrawingUnits.PaperName(units.PaperWidthMm.Value, units.PaperHeightMm.Value) : null)
                    .Set("widthMm", units.PaperWidthMm)
                    .Set("heightMm", units.PaperHeightMm))
                .Set("scale", new Bridge.JsonObject()
                    // DIMSCALE 0 scales dimensions by the viewport, so there is no drawing scale.
                    .Set("value", Convert.ToDouble(Variable("DIMSCALE"), CultureInfo.InvariantCulture) is double dimscale && dimscale != 0 ? 1.0 / dimscale : (double?)null)
                    .Set("source", "dimscale"))
                .Set("spaces", Enumerable.ToList(Enumerable.Select(spaces, Forms.Space)))
                .Set("layouts", anyNamedLayout ? Enumerable.ToList(Enumerable.Select(Enumerable.Where(spaces, (space) => !space.IsModel), (space) => Forms.Layout(space, LayoutManager.Current.CurrentLayout == space.Name, space.Block == database.CurrentSpaceId))) : null);
        });
    }

    // The selected ids, or an empty array when nothing is selected.
    static ObjectId[] Selected(Document document)
    {
        Editor editor = document.Editor;
        // SelectImplied reads the pickfirst set without prompting; any status other than OK,
        // including an empty selection, yields the empty array.
        PromptSelectionResult selection = editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value == null) return new ObjectId[0];
        return selection.Value.GetObjectIds();
    }

    /// <summary>
    /// total is counted before limit is applied. Ids that Lookup cannot resolve to an entity are
    /// dropped, and the rest are ordered by their space's Order and then by handle value.
    /// </summary>
    Bridge.JsonObject Selection(Bridge.JsonObject parameters)
    {
        Bridge.Args arguments = new Bridge.Args(parameters, "params");
        int limit = arguments.Integer("limit", 1, 5000, false) ?? 5000;
        arguments.RejectOthers();
        Document document = Open();
        ObjectId[] ids = Selected(document);
        return Read(document, (Transaction transaction) =>
        {
            Lookup find = new Lookup(document.Database, transaction);
            Forms forms = new Forms(transaction, Units(document.Database));
            // Each id is turned into its handle string because Lookup.Element resolves entities by
            // handle.
            List<(Entity Entity, Space Space)> selected = Enumerable.ToList(Enumerable.ThenBy(Enumerable.OrderBy(Enumerable.Select(Enumerable.Where(Enumerable.Select(ids, (ObjectId id) => find.Element(Handles.Of(id))), (Entity e) => e != null), (Entity e) => (Entity: e, Space: find.SpaceOfBlock(e.OwnerId))), (p) => p.Space.Order), (p) => p.Entity.ObjectId.Handle.Value));
            return new Bridge.JsonObject()
                .Set("total", selected.Count)
                .Set("elements", Enumerable.ToList<object>(Enumerable.Select(Enumerable.Take(selected, limit), (p) => forms.Element(p.Entity, p.Space, false))));
        });
    }

    /// <summary>
    /// Filters by category, layer, view and text, over either the named ids or every entity in the
    /// searched spaces. It then sorts the matches and pages them with offset and limit; total
    /// counts all matches before paging.
    /// </summary>
    Bridge.JsonObject Elements(Bridge.JsonObject parameters)
    {
        Bridge.Args arguments = new Bridge.Args(parameters, "params");
        List<string> categories = arguments.Strings("categories", Bridge.Protocol.Categories.Count, Bridge.Protocol.Categories, false);
        string layerName = arguments.Text("layer", Drawing.DrawingStepReader.MaxSymbolName, false);
        string viewName = arguments.Text("view", Drawing.DrawingStepReader.MaxSymbolName, false);
        string text = arguments.Text("text", 200, false);
        List<string> ids = arguments.Strings("ids", 5000, null, false);
        int limit = arguments.Integer("limit", 1, 5000, false) ?? 5000;
        int offset = arguments.Integer("offset", 0, int.MaxValue, false) ?? 0;
        arguments.RejectOthers();

        Document document = Open();
        Database database = document.Database;
        return Read(document, (Transaction transaction) =>
        {
            Lookup find = new Lookup(database, transaction);
            Forms forms = new Forms(transaction, Units(database));
            // A view name limits the search to that one layout, and Lookup raises its own error
            // for an unknown name; otherwise every space is searched.
            List<Space> spaces = viewName == null ? Enumerable.ToList(find.Spaces) : new List<Space> { find.Layout(viewName, "params") };
            HashSet<ObjectId> blocks = new HashSet<ObjectId>(Enumerable.Select(spaces, (s) => s.Block));
            // Checked first, so a misspelt layer fails with a list of the layer names instead of
            // returning zero elements.
            if (layerName != null) LayerExists(transaction, database, layerName);
            // An empty categories list means no category filter, the same as leaving it out.
            HashSet<string> wanted = categories == null || categories.Count == 0 ? null : new HashSet<string>(categories, StringComparer.Ordinal);

            // Decides as much as it can from the runtime class without opening the entity.
            // Kinds.Of names a category from the class alone, and "object" is refined by
            // Kinds.Category from the opened entity. With only categories given and a class mapped
            // to a listed category other than object, the id is kept without GetObject.
            bool Keep(ObjectId id, Space space, Entity open)
            {
                string category = Kinds.Of(id.ObjectClass);
                bool needsEntity = layerName != null || text != null || category == "object" && wanted != null;
                if (wanted != null && category != "object" && !wanted.Contains(category)) return false;
                if (!needsEntity) return true;
                // The entity already opened on the ids path is reused instead of being opened
                // again.
                Entity entity = open ?? (Entity)transaction.GetObject(id, OpenMode.ForRead);
                if (category == "object" && wanted != null && !wanted.Contains(Kinds.Category(entity, transaction))) return false;
                // The layer must match exactly and case-sensitively, unlike the text filter, which
                // ignores case.
                if (layerName != null && !string.Equals(entity.Layer, layerName, StringComparison.Ordinal)) return false;
                return text == null || Matches(entity, forms, text);
            }

            List<(int Order, long Handle, ObjectId Id, Space Space)> matched = new List<(int Order, long Handle, ObjectId Id, Space Space)>();
            // Unknown ids, ids outside the searched spaces and repeated ids are skipped silently,
            // so they never count toward total.
            if (ids != null)
            {
                // The same object named twice must not count twice.
                HashSet<ObjectId> seen = new HashSet<ObjectId>();
                foreach (string id in ids)
                {
                    Entity entity = find.Element(id);
                    if (entity == null || !blocks.Contains(entity.OwnerId) || !seen.Add(entity.ObjectId)) continue;
                    Space space = find.SpaceOfBlock(entity.OwnerId);
                    if (Keep(entity.ObjectId, space, entity)) matched.Add((space.Order, entity.ObjectId.Handle.Value, entity.ObjectId, space));
                }
            }
            else
            {
                foreach (Space space in spaces)
                {
                    foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(space.Block, OpenMode.ForRead))
                    {
                        // Erased entries and the layout's overall viewport are not listed as
                        // elements.
                        if (id.IsErased || id == space.OverallViewport || !Keep(id, space, null)) continue;
                        matched.Add((space.Order, id.Handle.Value, id, space));
                    }
                }
            }
            // Sorting by space order and then handle gives a fixed order, so consecutive offsets
            // page without gaps or repeats while the drawing is unchanged.
            matched.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Handle.CompareTo(b.Handle));

            // Entities are opened again only for the page that is returned.
            List<object> result = Enumerable.ToList<object>(Enumerable.Select(Enumerable.Take(Enumerable.Skip(matched, offset), limit), (f) => forms.Element((Entity)transaction.GetObject(f.Id, OpenMode.ForRead), f.Space, false)));
            return new Bridge.JsonObject().Set("total", matched.Count).Set("offset", offset).Set("elements", result);
        });
    }

    // The layer must exist under exactly this name; a wrong name is an error listing the names.
    static void LayerExists(Transaction transaction, Database database, string name)
    {
        // Stops at the first exact match. Otherwise the error lists up to Shown (25) layer names,
        // sorted without regard to case.
        LayerTable layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        List<string> names = new List<string>();
        foreach (ObjectId id in layers)
        {
            if (id.IsErased) continue;
            LayerTableRecord record = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            if (string.Equals(record.Name, name, StringComparison.Ordinal)) return;
            names.Add(record.Name);
        }
        throw Bridge.BridgeException.NotFound("params: no layer '" + name + "'", Enumerable.Take(Enumerable.OrderBy(names, (n) => n, StringComparer.CurrentCultureIgnoreCase), Shown));
    }

    /// <summary>
    /// Lets Viewports count viewport entities by their runtime class without opening them.
    /// </summary>
    static readonly RXClass ViewportClass = RXObject.GetClass(typeof(Viewport));
    /// <summary>
    /// How many layer names a layer-not-found error lists.
    /// </summary>
    const int Shown = 25;

    /// <summary>
    /// A case-insensitive substring search over the entity's text from Forms and its layer, then
    /// over a style, tag, pattern or block name chosen by the entity's type. For example, the text
    /// "dim" matches a dimension whose style is "DIM-50", and tables match only through their text
    /// or layer.
    /// </summary>
    static bool Matches(Entity entity, Forms forms, string text)
    {
        bool Has(string value) { return value != null && value.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0; }
        if (Has(forms.Text(entity)) || Has(entity.Layer)) return true;
        // AttributeDefinition is tested before DBText because it derives from DBText; placed after
        // it, the tag would never be searched.
        switch (entity)
        {
            case AttributeDefinition attribute: return Has(attribute.Tag) || Has(attribute.TextStyleName);
            case DBText dbText: return Has(dbText.TextStyleName);
            case MText mText: return Has(mText.TextStyleName);
            case Hatch hatch: return Has(hatch.PatternName);
            case Dimension dimension: return Has(dimension.DimensionStyleName);
            case Table _: return false;
            case BlockReference reference: return Has(forms.BlockName(reference));
            default: return false;
        }
    }

    /// <summary>
    /// Unknown ids are listed under missing in request order instead of failing the call; an id
    /// named twice is detailed twice.
    /// </summary>
    Bridge.JsonObject Details(Bridge.JsonObject parameters)
    {
        Bridge.Args arguments = new Bridge.Args(parameters, "params");
        List<string> ids = arguments.Strings("ids", 500, null, true);
        // ids is required and may not be empty; Strings enforces the upper bound of 500.
        if (ids.Count == 0) throw arguments.Bad("ids", string.Format("must name 1 to {0} objects", 500));
        arguments.RejectOthers();

        Document document = Open();
        return Read(document, (Transaction transaction) =>
        {
            Lookup find = new Lookup(document.Database, transaction);
            Forms forms = new Forms(transaction, Units(document.Database));
            List<object> detailed = new List<object>();
            List<object> missing = new List<object>();
            foreach (string id in ids)
            {
                Entity entity = find.Element(id);
                if (entity == null) { missing.Add(id); continue; }
                detailed.Add(forms.Details(entity, find.SpaceOfBlock(entity.OwnerId)));
            }
            return new Bridge.JsonObject().Set("elements", detailed).Set("missing", missing);
        });
    }

    /// <summary>
    /// Accepts layer on top of the protocol categories. With no categories given, every group
    /// except layers and arrays is returned.
    /// </summary>
    Bridge.JsonObject Types(Bridge.JsonObject parameters)
    {
        Bridge.Args arguments = new Bridge.Args(parameters, "params");
        List<string> categories = arguments.Strings("categories", Bridge.Protocol.Categories.Count + 1, Enumerable.ToList(Enumerable.Concat(Bridge.Protocol.Categories, new[] { "layer" })), false);
        arguments.RejectOthers();
        HashSet<string> wanted = new HashSet<string>(categories == null || categories.Count == 0 ? new[] { "object", "text", "dimension", "shape" } : categories.ToArray(), StringComparer.Ordinal);

        Document document = Open();
        Database database = document.Database;
        return Read(document, (Transaction transaction) =>
        {
            // Census supplies keyed maps. Each list is sorted by its key, with layers sorted
            // without regard to case.
            Census census = new Census(transaction, database);
            List<object> objects = census.Types.Where((b) => object.Equals(b.Value["category"], "object")).OrderBy((b) => b.Key).Select((b) => b.Value).Cast<object>().ToList();
            List<object> texts = census.Types.Where((b) => object.Equals(b.Value["category"], "text")).OrderBy((b) => b.Key).Select((b) => b.Value).Cast<object>().ToList();
            List<object> dimensions = census.Types.Where((b) => object.Equals(b.Value["category"], "dimension")).OrderBy((b) => b.Key).Select((b) => b.Value).Cast<object>().ToList();
            List<object> shapes = census.Types.Where((b) => object.Equals(b.Value["category"], "shape")).OrderBy((b) => b.Key).Select((b) => b.Value).Cast<object>().ToList();
            List<object> layers = census.Layers.OrderBy((l) => l.Key, StringComparer.CurrentCultureIgnoreCase).Select((l) => l.Value).Cast<object>().ToList();
            List<object> arrays = census.Arrays.OrderBy((a) => a.Key).Select((a) => a.Value).Cast<object>().ToList();
            Bridge.JsonObject result = new Bridge.JsonObject();
            if (wanted.Contains("object")) result.Set("objects", objects);
            if (wanted.Contains("text")) result.Set("texts", texts);
            if (wanted.Contains("dimension")) result.Set("dimensions", dimensions);
            // Asking for shapes adds the hatch pattern list, and asking for layers adds the
            // arrays.
            if (wanted.Contains("shape")) { result.Set("shapes", shapes); result.Set("patterns", Patterns(census).ToList()); }
            if (wanted.Contains("layer")) { result.Set("layers", layers); result.Set("arrays", arrays); }
            return result;
        });
    }

    /// <summary>
    /// SOLID always comes first, with count 0 when no hatch uses it, followed by the other pattern
    /// names sorted without regard to case. isDefault compares each name with HPNAME, ignoring
    /// case. For example, patterns {ANSI31: 3} with HPNAME ANSI31 give SOLID with count 0, then
    /// ANSI31 with count 3, marked as the default.
    /// </summary>
    static IEnumerable<object> Patterns(Census census)
    {
        string current = Variable("HPNAME") as string;
        return Enumerable.Concat(new[] { "SOLID" }, Enumerable.OrderBy(Enumerable.Where(census.Patterns.Keys, (p) => p != "SOLID"), (p) => p, StringComparer.CurrentCultureIgnoreCase)).Select<string, object>((String p) =>
        {
            int count;
            return new Bridge.JsonObject().Set("id", "pattern:" + p).Set("category", "shape").Set("name", p).Set("count", census.Patterns.TryGetValue(p, out count) ? count : 0).Set("isDefault", string.Equals(p, current, StringComparison.OrdinalIgnoreCase));
        });
    }

    /// <summary>
    /// Lists every space with its viewport count, and model space always reports 0.
    /// </summary>
    Bridge.JsonObject Views(Bridge.JsonObject parameters)
    {
        new Bridge.Args(parameters, "params").RejectOthers();
        Document document = Open();
        return Read(document, (Transaction transaction) =>
        {
            Lookup find = new Lookup(document.Database, transaction);
            string current = LayoutManager.Current.CurrentLayout;
            List<object> views = Enumerable.ToList<object>(Enumerable.Select(find.Spaces, (s) => Forms.View(s, current, Viewports(transaction, s))));
            return new Bridge.JsonObject().Set("views", views);
        });
    }

    /// <summary>
    /// Counts the viewport entities in a layout, leaving out erased ones and the overall viewport
    /// that stands for the sheet itself; a layout with two floating viewports reports 2.
    /// </summary>
    static int Viewports(Transaction transaction, Space space)
    {
        if (space.IsModel) return 0;
        int count = 0;
        BlockTableRecord block = (BlockTableRecord)transaction.GetObject(space.Block, OpenMode.ForRead);
        foreach (ObjectId id in block)
            if (!id.IsErased && id != space.OverallViewport && id.ObjectClass.IsDerivedFrom(ViewportClass)) count++;
        return count;
    }

    /// <summary>
    /// Works in two transactions. The first resolves the ids and picks a layout to switch to. The
    /// second runs after any switch and keeps only the ids in the space now current for selecting
    /// and zooming. Ids found in other spaces are returned under elsewhere instead of being shown.
    /// </summary>
    Bridge.JsonObject Show(Bridge.JsonObject parameters)
    {
        Bridge.Args arguments = new Bridge.Args(parameters, "params");
        List<string> ids = arguments.Strings("ids", 5000, null, false);
        string action = arguments.OneOf("action", new[] { "select", "zoom", "isolate", "clear" }, true);
        string viewName = arguments.Text("view", Drawing.DrawingStepReader.MaxSymbolName, false);
        arguments.RejectOthers();
        // isolate passes the value check and is then refused with a message that points to select
        // or zoom.
        if (action == "isolate")
            throw Bridge.BridgeException.Invalid("isolate does not exist in AutoCAD for AlmeNex: AutoCAD hides objects only with its own commands or by changing them; use select or zoom");
        // clear needs no ids; every other action does.
        if (action != "clear" && (ids == null || ids.Count == 0)) throw arguments.Bad("ids", "are needed to " + action);

        Document document = Open();
        Database database = document.Database;
        Editor editor = document.Editor;
        // A write lock is held because the layout, the selection and the view may all change.
        using (DocumentLock documentLock = document.LockDocument(DocumentLockMode.Write, "ALMENEX", "AlmeNex: show", false))
        {
            List<object> missing = new List<object>();
            List<object> elsewhere = new List<object>();
            List<ObjectId> selectable = new List<ObjectId>();
            List<Point3d> points = new List<Point3d>();

            string viewTo = Read(document, (Transaction transaction) =>
            {
                Lookup find = new Lookup(database, transaction);
                List<Space> onSpaces = new List<Space>();
                foreach (string id in ids ?? new List<string>())
                {
                    Entity entity = find.Element(id);
                    if (entity == null) { missing.Add(id); continue; }
                    onSpaces.Add(find.SpaceOfBlock(entity.OwnerId));
                }
                if (viewName != null) return find.Layout(viewName, "params").Name;
                List<string> names = Enumerable.ToList(Enumerable.Distinct(Enumerable.Select(onSpaces, (f) => f.Name)));
                // Without a view name, the layout switches only when all found ids lie in one
                // space that is not current. Ids spread over several spaces, or none found at all,
                // leave the layout as it is.
                return names.Count == 1 && find.SpaceOfBlock(database.CurrentSpaceId)?.Name != names[0] ? names[0] : null;
            });
            // The layout is switched so the person sees what was asked for.
            if (viewTo != null && LayoutManager.Current.CurrentLayout != viewTo) LayoutManager.Current.CurrentLayout = viewTo;

            // The current space is read again after the possible switch, so only entities in the
            // layout now in front are selected.
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                Lookup find = new Lookup(database, transaction);
                Space current = find.SpaceOfBlock(database.CurrentSpaceId);
                foreach (string id in ids ?? new List<string>())
                {
                    Entity entity = find.Element(id);
                    if (entity == null) continue;
                    if (current == null || entity.OwnerId != current.Block) { elsewhere.Add(id); continue; }
                    selectable.Add(entity.ObjectId);
                    // Entities without extents are still selected but do not affect the zoom.
                    Extents3d? bounds = entity.Bounds;
                    if (bounds.HasValue) { points.Add(bounds.Value.MinPoint); points.Add(bounds.Value.MaxPoint); }
                }
                transaction.Commit();
            }

            // clear empties the pickfirst set; select and zoom replace it with the shown entities.
            editor.SetImpliedSelection(action == "clear" ? new ObjectId[0] : selectable.ToArray());
            if (action == "zoom" && points.Count > 0) Zoom(editor, points);
            editor.UpdateScreen();

            // shown is 0 for clear, and missing holds the ids that resolved to nothing.
            Bridge.JsonObject result = new Bridge.JsonObject().Set("shown", action == "clear" ? 0 : selectable.Count).Set("missing", missing);
            if (elsewhere.Count > 0) result.Set("elsewhere", elsewhere);
            return result.Set("view", CurrentView(document));
        }
    }

    /// <summary>
    /// Returns null when no space has the name of the current layout.
    /// </summary>
    static Bridge.JsonObject CurrentView(Document document)
    {
        return Read(document, (Transaction transaction) =>
        {
            Lookup find = new Lookup(document.Database, transaction);
            string current = LayoutManager.Current.CurrentLayout;
            Space view = find.Spaces.FirstOrDefault((s) => s.Name == current);
            return view == null ? null : Forms.View(view, current, Viewports(transaction, view));
        });
    }

    // Frames the given bounding boxes in the current view, keeping its proportions.
    static void Zoom(Editor editor, List<Point3d> corners)
    {
        using (ViewTableRecord view = editor.GetCurrentView())
        {
            // The product is the view's display-to-world transform. Its inverse takes world points
            // into display coordinates, where CenterPoint, Width and Height are measured.
            Matrix3d toView = (Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                    * Matrix3d.Displacement(view.Target - Point3d.Origin)
                    * Matrix3d.PlaneToWorld(view.ViewDirection))
                .Inverse();
            List<Bridge.Xy> onView = new List<Bridge.Xy>();
            // The corners come in min and max pairs; a trailing odd point is ignored.
            for (int c = 0; c + 1 < corners.Count; c += 2)
            {
                Point3d a = corners[c];
                Point3d b = corners[c + 1];
                // All eight box corners are projected, since in a rotated or 3D view any of them
                // can lie on the frame's edge. Bit 0 picks X, bit 1 picks Y and bit 2 picks Z,
                // each from the min or the max point.
                for (int corner = 0; corner < 8; corner++)
                {
                    Point3d p = new Point3d((corner & 1) == 0 ? a.X : b.X, (corner & 2) == 0 ? a.Y : b.Y, (corner & 4) == 0 ? a.Z : b.Z).TransformBy(toView);
                    onView.Add(new Bridge.Xy(p.X, p.Y));
                }
            }
            Bridge.Xy[] frame = Bridge.Geometry.PaddedViewBounds(onView);
            // frame[0] and frame[1] are used as the lower-left and upper-right corners of the
            // padded frame.
            double width = frame[1].X - frame[0].X;
            double height = frame[1].Y - frame[0].Y;
            double ratio = view.Width / view.Height;
            // Grows the narrower side so the frame matches the view's aspect ratio; a 100 by 20
            // frame in a view with ratio 2 becomes 100 by 50.
            if (width / height > ratio) { height = width / ratio; } else { width = height * ratio; }
            view.CenterPoint = new Point2d((frame[0].X + frame[1].X) / 2.0, (frame[0].Y + frame[1].Y) / 2.0);
            view.Width = width;
            view.Height = height;
            editor.SetCurrentView(view);
        }
    }

    /// <summary>
    /// view defaults to active, meaning the layout in front. width runs from 200 to 2400 pixels and
    /// defaults to 1600.
    /// </summary>
    Bridge.JsonObject Image(Bridge.JsonObject parameters)
    {
        Bridge.Args arguments = new Bridge.Args(parameters, "params");
        string viewName = arguments.Text("view", Drawing.DrawingStepReader.MaxSymbolName, false) ?? "active";
        int width = arguments.Integer("width", 200, 2400, false) ?? 1600;
        arguments.RejectOthers();

        Document document = Open();
        string previous = LayoutManager.Current.CurrentLayout;
        // A named view is resolved through Lookup to its stored name, so Lookup's matching and
        // errors apply; naming the layout already in front captures without any switch.
        string target = viewName == "active" ? previous : Read(document, (Transaction t) => new Lookup(document.Database, t).Layout(viewName, "params").Name);

        byte[] png;
        if (target == previous)
        {
            png = Capture(document, width);
        }
        else
        {
            // A non-front layout is switched in the document and switched back; the
            // person's view is restored even when the capture fails.
            using (document.LockDocument(DocumentLockMode.Write, "ALMENEX", "AlmeNex: image", false))
            {
                LayoutManager.Current.CurrentLayout = target;
                try
                {
                    // The screen is updated before the capture, so the switched layout is drawn.
                    document.Editor.UpdateScreen();
                    png = Capture(document, width);
                }
                finally
                {
                    LayoutManager.Current.CurrentLayout = previous;
                }
            }
        }

        int[] pixels;
        // The bytes are checked as PNG and measured; an ArgumentException from PngSize is reported
        // as FAILED.
        try { pixels = Bridge.Geometry.PngSize(png); }
        catch (ArgumentException problem) { throw new Bridge.BridgeException("FAILED", "AutoCAD gave no PNG: " + problem.Message); }

        Bridge.JsonObject shown = Read(document, (Transaction t) =>
        {
            // The captured layout is described by name. previous is passed as the current layout,
            // since by now the front layout has been restored to it.
            Space space = new Lookup(document.Database, t).Spaces.First((s) => s.Name == target);
            return Forms.View(space, previous, Viewports(t, space));
        });
        return new Bridge.JsonObject().Set("png", Convert.ToBase64String(png)).Set("width", pixels[0]).Set("height", pixels[1]).Set("view", shown);
    }

    // Captures the current view at the given width, keeping the view's proportions.
    static byte[] Capture(Document document, int width)
    {
        double ratio;
        using (ViewTableRecord view = document.Editor.GetCurrentView())
        {
            // A view with zero width or height falls back to a ratio of 0.75, that is 4:3.
            ratio = view.Height > 0 && view.Width > 0 ? view.Height / view.Width : 0.75;
        }
        // Height is clamped to 1 to 4800 pixels. Width 1600 in a view twice as tall as it is wide
        // gives 3200; width 2400 at ratio 3 would give 7200 and is clamped to 4800.
        int height = (int)Math.Max(1, Math.Min(4800, Math.Round(width * ratio)));
        using (Bitmap bitmap = document.CapturePreviewImage((uint)width, (uint)height))
        {
            if (bitmap == null) throw new Bridge.BridgeException("FAILED", "AutoCAD gave no picture of the view");
            using (MemoryStream stream = new MemoryStream())
            {
                // The bitmap is encoded as PNG into memory, and both the stream and the bitmap are
                // disposed when this block ends.
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
