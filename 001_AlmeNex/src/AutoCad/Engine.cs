namespace AlmeNex.AutoCad
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Colors;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using AlmeNex.Bridge;
    using AlmeNex.Drawing;

    /// <summary>
    /// Carries out the steps of one drawing set in the transaction it is handed, and answers what
    /// they created, changed and deleted, with the way back.
    ///
    /// All steps share that one transaction, so a failing step leaves the whole set to be aborted.
    /// The drawing's unit is a header value outside the transaction; <see cref="TakeBack"/> puts it
    /// back.
    /// </summary>
    internal sealed class Engine
    {
        /// <summary>How many names a not-found error offers.</summary>
        private const int Shown = 25;

        private readonly Document document;
        private readonly Database database;
        private readonly Transaction transaction;
        private readonly DrawingSet set;
        private readonly Lookup find;
        private readonly CreatedElements references = new CreatedElements();
        private UnitState units;
        /// <summary>The unit the drawing had before a step changed it; null while unchanged.</summary>
        private UnitsValue? unitBefore;

        private readonly List<string> created = new List<string>();
        private readonly HashSet<string> createdSet = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> changed = new List<string>();
        private readonly HashSet<string> changedSet = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<object> deleted = new List<object>();
        private readonly HashSet<string> deletedSet = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<object> stepResults = new List<object>();
        private readonly List<string> missed = new List<string>();
        private readonly List<IReadOnlyList<JsonObject>> reversals = new List<IReadOnlyList<JsonObject>>();
        private readonly List<object> irreversible = new List<object>();

        internal Engine(Document document, Transaction transaction, DrawingSet set)
        {
            this.document = document;
            this.database = document.Database;
            this.transaction = transaction;
            this.set = set;
            this.find = new Lookup(database, transaction);
            this.units = Commands.Units(database);
        }

        /// <summary>
        /// Runs every step and answers the result. The undo name is null for a trial; only a
        /// described result lists the created and changed elements in full.
        /// </summary>
        internal JsonObject Run(string undoName, bool describe)
        {
            foreach (Step step in set.Steps) RunStep(step);
            return Result(undoName, describe);
        }

        /// <summary>Puts back what the steps changed outside the transaction: the drawing's unit.</summary>
        internal void TakeBack()
        {
            if (unitBefore.HasValue) database.Insunits = unitBefore.Value;
        }

        private void RunStep(Step step)
        {
            var outcome = new Outcome(step);
            try
            {
                // Metres mean nothing in a drawing that names no unit.
                if (Dialect.NeedsLengths(step.Op) && !units.Declared) throw Parameters.UnitMissing(step.Where);
                if (Resolve(step, out List<DBObject> objects)) Execute(step, objects, outcome);
                else outcome.Extras.Set("skipped", true);
            }
            catch (BridgeException ex) { throw ex.ForStep(step.Index); }
            catch (Exception ex) { throw new BridgeException("ROLLED_BACK", ex.Message).ForStep(step.Index); }

            // Recorded after the step, so later steps can name what it created as @<step>.<n>.
            references.Record(step.Index, outcome.Created);
            Book(outcome);
        }

        // ------------------------------------------------------------ elements

        private bool Resolve(Step step, out List<DBObject> objects)
        {
            objects = new List<DBObject>();
            // The drawing itself is no object; SetUnit changes it.
            if (step is SetParametersStep values && values.Id == Dialect.DrawingId) return true;
            List<string> named = step.Elements.ToList();
            foreach (string reference in named)
            {
                DBObject found = Open(references.Resolve(reference, step.Index), step is DeleteStep);
                if (found != null) { objects.Add(found); continue; }
                // What this set created and a later step removed is gone, tolerated or not.
                if (reference.StartsWith("@", StringComparison.Ordinal))
                    throw new BridgeException("ROLLED_BACK", "'" + reference + "' no longer exists");
                if (!set.TolerateMissing) throw BridgeException.NotFound("no element with the id '" + reference + "'");
                missed.Add(step.Where + ": " + reference);
            }
            // A step whose every named element is missing is skipped.
            return named.Count == 0 || objects.Count > 0;
        }

        /// <summary>
        /// The drawn object a handle names; a delete also takes a layer, so the way back can remove
        /// a layer the set created.
        /// </summary>
        private DBObject Open(string id, bool layers)
        {
            Entity entity = find.Element(id);
            if (entity != null || !layers) return entity;
            if (!Handles.TryParse(id, out long value) || !database.TryGetObjectId(new Handle(value), out ObjectId found)
                || found.IsErased) return null;
            return transaction.GetObject(found, OpenMode.ForRead) as LayerTableRecord;
        }

        private void Book(Outcome outcome)
        {
            foreach (string id in outcome.Created) if (createdSet.Add(id)) created.Add(id);
            foreach (string id in outcome.Changed)
                if (!createdSet.Contains(id) && changedSet.Add(id)) changed.Add(id);
            // One reversal list for every step, even one with nothing to reverse.
            reversals.Add(outcome.Reversal);

            var record = new JsonObject().Set("op", outcome.Step.Op)
                .Set("created", outcome.Created.Cast<object>().ToList())
                .Set("changed", outcome.Changed.Cast<object>().ToList())
                .Set("warnings", new List<object>());
            foreach (var extra in outcome.Extras) record.Set(extra.Key, extra.Value);
            stepResults.Add(record);
        }

        private JsonObject Result(string undoName, bool describe)
        {
            // What the set created and then deleted is gone and is named nowhere.
            var createdIds = created.Where(id => !deletedSet.Contains(id)).ToList();
            var changedIds = changed.Where(id => !deletedSet.Contains(id)).ToList();

            List<object> plan = UndoPlan.Build(reversals, createdIds, changedIds);
            var violations = UndoPlan.Violations(plan, createdIds, changedIds);
            if (violations.Count > 0)
                throw new BridgeException("FAILED",
                    "the way back would touch elements outside the change set; nothing changed", violations);

            var forms = new Forms(transaction, units);
            Func<string, object> shown = id => describe ? Describe(id, forms) : id;
            return new JsonObject()
                .Set("applied", !set.DryRun)
                .Set("dryRun", set.DryRun)
                .Set("nativeUndo", undoName)
                .Set("steps", stepResults)
                .Set("created", createdIds.Select(shown).ToList())
                .Set("changed", changedIds.Select(shown).ToList())
                .Set("deleted", deleted)
                .Set("owned", createdIds.Cast<object>().ToList())
                .Set("warnings", new List<object>())
                .Set("missed", missed.Cast<object>().ToList())
                .Set("notes", new List<object>())
                .Set("undo", new JsonObject().Set("steps", plan).Set("irreversible", irreversible));
        }

        private object Describe(string id, Forms forms)
        {
            if (id == Dialect.DrawingId) return Forms.DrawingElement(Commands.Title(document));
            DBObject found = Open(id, true);
            return found is Entity entity ? forms.Element(entity, find.SpaceOfBlock(entity.OwnerId))
                : Forms.Layer((LayerTableRecord)found);
        }

        // -------------------------------------------------------------- steps

        private void Execute(Step step, List<DBObject> objects, Outcome outcome)
        {
            switch (step)
            {
                case CreateLayerStep s: CreateLayer(s, outcome); break;
                case DrawLineStep s: CreateLine(s, outcome); break;
                case DrawRegionStep s: CreateRegion(s, outcome); break;
                case DrawTextStep s: CreateText(s, outcome); break;
                case DrawDimensionStep s: CreateDimension(s, outcome); break;
                case InsertBlockStep s: CreateObject(s, outcome); break;
                case SetParametersStep s:
                    if (s.Id == Dialect.DrawingId) SetUnit(s, outcome);
                    else SetParameters(s, (Entity)objects[0], outcome);
                    break;
                case MoveStep s:
                    Matrix3d by = Matrix3d.Displacement(Coordinates.Offset(s.By, units));
                    if (s.Op == "copy") Copy(objects, by, outcome);
                    else Transform(objects, by, outcome, new JsonObject().Set("op", "move").Set("by", Negated(s.By)));
                    break;
                case RotateStep s:
                    Transform(objects, Matrix3d.Rotation(Coordinates.Radians(s.Angle), Vector3d.ZAxis, Coordinates.At(s.Center, units)),
                        outcome, new JsonObject().Set("op", "rotate")
                            .Set("center", new List<object> { s.Center.X, s.Center.Y }).Set("angle", s.Angle == 0 ? 0 : -s.Angle));
                    break;
                case DeleteStep s: Delete(s, objects, outcome); break;
                default: throw new BridgeException("UNKNOWN_COMMAND", "a drawing does not take " + step.Op);
            }
        }

        private static void Created(Outcome outcome, DBObject item) => outcome.Created.Add(Handles.Of(item.ObjectId));

        private static void Changed(Outcome outcome, string id)
        {
            if (!outcome.Changed.Contains(id)) outcome.Changed.Add(id);
        }

        /// <summary>True for anything this set did not create; only that gets a reversal.</summary>
        private bool Existing(string id) => !createdSet.Contains(id);

        private Point3d At(Xy point) => Coordinates.At(point, units);

        private Point2d Flat(Xy point) => new Point2d(units.Units(point.X), units.Units(point.Y));

        /// <summary>A new entity with the drawing's current layer, colour and styles.</summary>
        private T Fresh<T>(T entity) where T : Entity
        {
            entity.SetDatabaseDefaults(database);
            return entity;
        }

        /// <summary>
        /// Puts a new entity into the step's view (the current space when none is named) and on
        /// its layer (the current layer when none is named).
        /// </summary>
        private void Place(DrawStep step, Entity entity, Outcome outcome)
        {
            Space space = step.View != null ? find.Layout(step.View, step.Where) : find.SpaceOfBlock(database.CurrentSpaceId);
            var block = (BlockTableRecord)transaction.GetObject(space.Block, OpenMode.ForWrite);
            block.AppendEntity(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
            if (step.Layer != null) Parameters.Write(entity, "layer", step.Layer, transaction, find, units, step.Where);
            Created(outcome, entity);
            outcome.Extras.Set("view", space.Name);
        }

        /// <summary>
        /// The record of that name in a symbol table (layout and anonymous blocks aside), or the
        /// drawing's current one when no name is given; else not found, with the names there are.
        /// </summary>
        private SymbolTableRecord Named(ObjectId table, string name, ObjectId current, string what, string where)
        {
            if (name == null) return (SymbolTableRecord)transaction.GetObject(current, OpenMode.ForRead);
            var names = new List<string>();
            foreach (ObjectId id in (SymbolTable)transaction.GetObject(table, OpenMode.ForRead))
            {
                if (id.IsErased) continue;
                var record = (SymbolTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                if (record is BlockTableRecord block && (block.IsLayout || block.IsAnonymous)) continue;
                // AutoCAD does not tell symbol names apart by case.
                if (string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase)) return record;
                names.Add(record.Name);
            }
            throw BridgeException.NotFound(where + ": no " + what + " '" + name + "'",
                names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).Take(Shown));
        }

        private void CreateLayer(CreateLayerStep s, Outcome outcome)
        {
            var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (layers.Has(s.Name)) throw BridgeException.Invalid(s.Where + ": a layer named '" + s.Name + "' exists already");
            var layer = new LayerTableRecord { Name = s.Name };
            if (s.Color.HasValue) layer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)s.Color.Value);
            if (s.Linetype != null) layer.LinetypeObjectId = find.Linetype(s.Linetype, s.Where).ObjectId;
            layers.UpgradeOpen();
            layers.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
            Created(outcome, layer);
        }

        private void CreateLine(DrawLineStep s, Outcome outcome)
        {
            var line = Fresh(new Polyline());
            for (int i = 0; i < s.Points.Count; i++) line.AddVertexAt(i, Flat(s.Points[i]), 0, 0, 0);
            line.Closed = s.Closed;
            Place(s, line, outcome);
        }

        /// <summary>A hatch on the outline: a pattern (SOLID when none is named) at a scale and
        /// angle, or parallel lines at a spacing.</summary>
        private void CreateRegion(DrawRegionStep s, Outcome outcome)
        {
            var hatch = Fresh(new Hatch());
            // A hatch takes its pattern and boundary once it is in the drawing.
            Place(s, hatch, outcome);
            hatch.PatternAngle = Coordinates.Radians(s.Angle ?? 0);
            if (s.Spacing.HasValue)
            {
                hatch.PatternSpace = units.Units(s.Spacing.Value);
                hatch.SetHatchPattern(HatchPatternType.UserDefined, "_USER");
            }
            else
            {
                hatch.PatternScale = s.Scale ?? 1;
                hatch.SetHatchPattern(HatchPatternType.PreDefined, s.Type ?? "SOLID");
            }
            hatch.Associative = false;
            // The loop is closed by repeating its first point.
            var vertices = new Point2dCollection();
            var bulges = new DoubleCollection();
            foreach (Xy point in s.Outline.Concat(new[] { s.Outline[0] }))
            {
                vertices.Add(Flat(point));
                bulges.Add(0);
            }
            hatch.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline, vertices, bulges);
            hatch.EvaluateHatch(true);
        }

        /// <summary>Single-line text, or paragraph text when the text has line breaks.</summary>
        private void CreateText(DrawTextStep s, Outcome outcome)
        {
            var style = (TextStyleTableRecord)Named(database.TextStyleTableId, s.Type, database.Textstyle, "text style", s.Where);
            // Without a height the style's fixed height, else the drawing's default text height.
            double height = s.Height.HasValue ? units.Units(s.Height.Value) : style.TextSize > 0 ? style.TextSize : database.Textsize;
            double rotation = Coordinates.Radians(s.Rotation ?? 0);
            Entity text;
            if (ParagraphText.Needed(s.Text))
            {
                var paragraph = Fresh(new MText());
                paragraph.Location = At(s.Point);
                paragraph.Contents = ParagraphText.Contents(s.Text);
                paragraph.TextStyleId = style.ObjectId;
                paragraph.TextHeight = height;
                paragraph.Rotation = rotation;
                text = paragraph;
            }
            else
            {
                var line = Fresh(new DBText());
                line.Position = At(s.Point);
                line.TextString = s.Text;
                line.TextStyleId = style.ObjectId;
                line.Height = height;
                line.Rotation = rotation;
                text = line;
            }
            Place(s, text, outcome);
        }

        /// <summary>An aligned dimension whose line lies offset to the left of start → end.</summary>
        private void CreateDimension(DrawDimensionStep s, Outcome outcome)
        {
            var style = (DimStyleTableRecord)Named(database.DimStyleTableId, s.Type, database.Dimstyle, "dimension style", s.Where);
            Point3d start = At(s.Start), end = At(s.End);
            Vector3d along = start.GetVectorTo(end);
            Vector3d left = new Vector3d(-along.Y, along.X, 0).GetNormal();
            Point3d line = start + along * 0.5 + left * units.Units(s.Offset ?? 0);
            var dimension = Fresh(new AlignedDimension(start, end, line, "", style.ObjectId));
            dimension.DimensionStyle = style.ObjectId;
            if (s.Height.HasValue) dimension.Dimtxt = units.Units(s.Height.Value);
            Place(s, dimension, outcome);
        }

        /// <summary>An insert of the named block, with an attribute for each definition it holds.</summary>
        private void CreateObject(InsertBlockStep s, Outcome outcome)
        {
            var block = (BlockTableRecord)Named(database.BlockTableId, s.Type, ObjectId.Null, "block", s.Where);
            var definitions = new List<AttributeDefinition>();
            foreach (ObjectId id in block)
                if (transaction.GetObject(id, OpenMode.ForRead) is AttributeDefinition definition && !definition.Constant)
                    definitions.Add(definition);
            // A value for a tag the block lacks would be lost, so it fails the step.
            foreach (var given in s.Attributes)
                if (!definitions.Any(d => string.Equals(d.Tag, given.Key, StringComparison.OrdinalIgnoreCase)))
                    throw BridgeException.NotFound(s.Where + ": the block '" + block.Name + "' has no attribute '" + given.Key + "'",
                        definitions.Select(d => d.Tag));

            var reference = Fresh(new BlockReference(At(s.Point), block.ObjectId));
            reference.Rotation = Coordinates.Radians(s.Rotation ?? 0);
            if (s.Scale != null) reference.ScaleFactors = new Scale3d(s.Scale[0], s.Scale[1], s.Scale[2]);
            Place(s, reference, outcome);
            foreach (AttributeDefinition definition in definitions)
            {
                var attribute = new AttributeReference();
                attribute.SetAttributeFromBlock(definition, reference.BlockTransform);
                var given = s.Attributes.FirstOrDefault(a => string.Equals(a.Key, definition.Tag, StringComparison.OrdinalIgnoreCase));
                if (given.Key != null) attribute.TextString = given.Value;
                reference.AttributeCollection.AppendAttribute(attribute);
                transaction.AddNewlyCreatedDBObject(attribute, true);
            }
            outcome.Extras.Set("type", block.Name);
        }

        // ---------------------------------------------------------- parameters

        private void SetParameters(SetParametersStep s, Entity found, Outcome outcome)
        {
            var entity = (Entity)transaction.GetObject(found.ObjectId, OpenMode.ForWrite);
            string id = Handles.Of(entity.ObjectId);
            var before = new JsonObject();
            foreach (var change in s.Values)
            {
                object previous = Parameters.Before(entity, change.Key, transaction, units);
                Parameters.Write(entity, change.Key, change.Value, transaction, find, units, s.Where);
                // What this set created is taken away whole, so it needs no value back.
                if (!Existing(id) || before.Has(change.Key)) continue;
                if (ParameterValues.Restorable(change.Key, previous, Parameters.EmptyTextAllowed(entity)))
                    before.Set(change.Key, previous);
                else
                    irreversible.Add(new JsonObject().Set("step", s.Index)
                        .Set("reason", "parameter '" + change.Key + "' had no value that can be written back"));
            }
            Changed(outcome, id);
            if (before.Count > 0)
                outcome.Reversal.Add(new JsonObject().Set("op", "setParameters").Set("id", id).Set("values", before));
        }

        /// <summary>On the drawing, setParameters takes only its unit, from the units offered.</summary>
        private void SetUnit(SetParametersStep s, Outcome outcome)
        {
            foreach (var change in s.Values)
            {
                if (change.Key != Dialect.UnitParameter)
                    throw BridgeException.NotFound(s.Where + ": the drawing has no parameter '" + change.Key + "'",
                        new[] { Dialect.UnitParameter });
                if (!(change.Value is string name) || !DrawingUnits.Offered.Contains(name))
                    throw BridgeException.Invalid(s.Where + ": unit must be one of " + string.Join(", ", DrawingUnits.Offered));
                string old = units.Name;
                if (!unitBefore.HasValue) unitBefore = database.Insunits;
                database.Insunits = (UnitsValue)DrawingUnits.Code(name).Value;
                // The later steps place their metres in the new unit.
                units = Commands.Units(database);
                if (DrawingUnits.Offered.Contains(old))
                    outcome.Reversal.Add(new JsonObject().Set("op", "setParameters").Set("id", Dialect.DrawingId)
                        .Set("values", new JsonObject().Set(Dialect.UnitParameter, old)));
                else
                    irreversible.Add(new JsonObject().Set("step", s.Index)
                        .Set("reason", "the drawing's unit was '" + old + "', which setParameters does not set"));
            }
            Changed(outcome, Dialect.DrawingId);
        }

        // ------------------------------------------------------------- moving

        private static List<object> Negated(double[] values) =>
            values.Select(v => (object)(v == 0 ? 0 : -v)).ToList();

        /// <summary>Moves or rotates in place; the reversal names the elements that existed.</summary>
        private void Transform(List<DBObject> objects, Matrix3d matrix, Outcome outcome, JsonObject reversal)
        {
            var existing = new List<object>();
            foreach (DBObject found in objects)
            {
                var entity = (Entity)transaction.GetObject(found.ObjectId, OpenMode.ForWrite);
                entity.TransformBy(matrix);
                string id = Handles.Of(entity.ObjectId);
                Changed(outcome, id);
                if (Existing(id)) existing.Add(id);
            }
            if (existing.Count > 0) outcome.Reversal.Add(reversal.Set("ids", existing));
        }

        /// <summary>Copies beside each original, an insert with its attributes.</summary>
        private void Copy(List<DBObject> objects, Matrix3d matrix, Outcome outcome)
        {
            foreach (Entity entity in objects)
            {
                var copy = entity.GetTransformedCopy(matrix);
                var owner = (BlockTableRecord)transaction.GetObject(entity.OwnerId, OpenMode.ForWrite);
                owner.AppendEntity(copy);
                transaction.AddNewlyCreatedDBObject(copy, true);
                if (entity is BlockReference source)
                    foreach (AttributeReference attribute in Parameters.Attributes(source, transaction))
                    {
                        var twin = (AttributeReference)attribute.GetTransformedCopy(matrix);
                        ((BlockReference)copy).AttributeCollection.AppendAttribute(twin);
                        transaction.AddNewlyCreatedDBObject(twin, true);
                    }
                Created(outcome, copy);
            }
        }

        private void Delete(DeleteStep s, List<DBObject> objects, Outcome outcome)
        {
            int count = 0;
            // Drawn objects go before layers, so a layer is erased after what lies on it.
            foreach (DBObject found in objects.OrderBy(o => o is LayerTableRecord ? 1 : 0))
            {
                string id = Handles.Of(found.ObjectId);
                if (Existing(id))
                {
                    // Nothing the set may not delete is deleted.
                    if (set.AllowedDeletions != null && !set.AllowedDeletions.Contains(id))
                        throw new BridgeException("ROLLED_BACK", s.Where + ": " + id
                            + " is not among the deletions the change set expects; nothing changed");
                    if (deletedSet.Add(id))
                    {
                        deleted.Add(new JsonObject().Set("id", id)
                            .Set("category", found is Entity entity ? Kinds.Category(entity, transaction) : "other")
                            .Set("name", found is LayerTableRecord layer ? layer.Name : null));
                        count++;
                    }
                }
                else deletedSet.Add(id);
                transaction.GetObject(found.ObjectId, OpenMode.ForWrite).Erase();
            }
            outcome.Extras.Set("deleted", count);
            // Nothing erased is brought back by the way back.
            irreversible.Add(new JsonObject().Set("step", s.Index).Set("reason", "delete"));
        }

        /// <summary>
        /// What one step did: what it created and changed, extra result fields, and the steps that
        /// reverse it.
        /// </summary>
        private sealed class Outcome
        {
            internal Outcome(Step step) { Step = step; }
            internal Step Step { get; }
            internal List<string> Created { get; } = new List<string>();
            internal List<string> Changed { get; } = new List<string>();
            internal JsonObject Extras { get; } = new JsonObject();
            internal List<JsonObject> Reversal { get; } = new List<JsonObject>();
        }
    }
}
