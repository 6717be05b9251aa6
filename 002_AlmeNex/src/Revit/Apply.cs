/*
 * Runs a change set against the open Revit document and reports what it did, as a JSON result with
 * an undo plan. Run first checks the document, the step operations and the document state, and
 * borrows the elements in a workshared model. It then runs each step in its own transaction inside
 * one transaction group, and a stair in its own edit scope. Each step collects what it created and
 * changed, its warnings and its reversal in an Outcome, which Book merges into the instance-level
 * lists. Result turns those lists into the report and the undo plan before the group is rolled
 * back for a dry run or kept otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AlmeNex.Bridge;

namespace AlmeNex.Revit
{
    /// Applies one change set to the model.
    ///
    /// Steps run in a transaction group. When one of them fails, every
    /// transaction that was committed inside the group is rolled back, so a
    /// failed change set leaves the project exactly as it was. A successful
    /// one is kept as a single, named entry on the undo stack.
    internal sealed class Apply
    {
        /// <summary>
        /// Longest undo name put on the group; a longer one is cut to 199 characters plus an
        /// ellipsis, so it ends up exactly 200 long.
        /// </summary>
        private const int MaxUndoName = 200;

        private readonly UIApplication application;
        private readonly UIDocument ui;
        private readonly Document document;
        private readonly Lookup find;
        private readonly Forms forms;
        /// <summary>
        /// Step-relative references: after each step, RunStep records the unique ids that step
        /// created under its index. Resolve then turns a later step's references through it before
        /// looking elements up. Names starting with '@' are skipped by Borrow because they do not
        /// exist before the run.
        /// </summary>
        private readonly CreatedElements references = new CreatedElements();

        /// <summary>
        /// Each list keeps the order in which ids were first booked, and the ordinal set next to it
        /// keeps duplicates out of the list.
        /// </summary>
        private readonly List<string> created = new List<string>();
        private readonly HashSet<string> createdSet = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> changed = new List<string>();
        private readonly HashSet<string> changedSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds one JSON record per element reported as deleted. deletedSet also holds the ids of
        /// every element a delete step named, so Result can drop them from created and changed.
        /// </summary>
        private readonly List<object> deleted = new List<object>();
        private readonly HashSet<string> deletedSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One record per step in step order, skipped steps included.
        /// </summary>
        private readonly List<object> stepResults = new List<object>();
        private readonly List<string> warnings = new List<string>();
        private readonly List<string> missed = new List<string>();
        private readonly List<string> notes = new List<string>();
        /// <summary>
        /// One reversal list per booked step, possibly empty, in step order; Result hands them to
        /// UndoPlan.Build.
        /// </summary>
        private readonly List<IReadOnlyList<JsonObject>> reversals = new List<IReadOnlyList<JsonObject>>();
        /// <summary>
        /// Records of steps whose effect the undo plan cannot restore: every delete step, and every
        /// parameter written on an existing element that had no value before.
        /// </summary>
        private readonly List<object> irreversible = new List<object>();

        /// What Revit is allowed to take with it when a step replaces the
        /// element instead of changing it in place.
        private HashSet<string> allowedDeletions;

        /// <summary>
        /// The lookup and formatting helpers are built on the same document the steps change.
        /// </summary>
        internal Apply(UIApplication application, UIDocument ui, Document document)
        {
            this.application = application;
            this.ui = ui;
            this.document = document;
            find = new Lookup(document);
            forms = new Forms(document);
        }

        /// <summary>
        /// Every refusal before Borrow happens before anything is borrowed or changed. Borrow
        /// itself runs before the transaction group opens. The result object is returned for a dry
        /// run as well as for an applied set.
        /// </summary>
        internal JsonObject Run(ChangeSet set)
        {
            // A change set with no expected document skips this check.
            if (set.ExpectedDocument != null && set.ExpectedDocument != DocumentIds.Of(document))
                throw new BridgeException("DOCUMENT_CHANGED",
                    "the active project in Revit is '" + document.Title
                    + "', not the one the change set was made for; nothing changed");

            // Every step's operation is checked before any step runs, so an unsupported operation
            // in the last step still stops the whole set up front.
            foreach (Step step in set.Steps)
                if (!Commands.Operations.Contains(step.Op))
                    throw new BridgeException("UNKNOWN_COMMAND",
                        step.Where + ": this extension does not make " + step.Op
                        + " in Revit " + application.Application.VersionNumber);

            if (document.IsReadOnly)
                throw new BridgeException("READ_ONLY", "the project is read-only in Revit");
            // Nothing else should have a change open while a change set runs;
            // say so rather than letting our transaction group fail in some
            // other way.
            if (document.IsModifiable)
                throw new BridgeException("FAILED", "Revit is in the middle of another change; finish it first");

            // A null set of allowed deletions puts no limit on what SetType and Delete may let
            // Revit remove.
            Borrow(set);
            allowedDeletions = set.AllowedDeletions;

            // Line breaks become spaces so the undo entry stays on one line; a 250-character
            // summary becomes a 200-character name ending in an ellipsis.
            string undo = "AlmeNex: " + set.Summary.Replace('\r', ' ').Replace('\n', ' ');
            if (undo.Length > MaxUndoName) undo = undo.Substring(0, MaxUndoName - 1) + "…";

            using (var group = new TransactionGroup(document, undo))
            {
                if (group.Start() != TransactionStatus.Started)
                    throw new BridgeException("FAILED", "Revit did not start the change set");
                try
                {
                    // The first failing step throws out of the loop, and the finally block then
                    // rolls back every step already committed.
                    foreach (Step step in set.Steps)
                        RunStep(step, set.TolerateMissing);

                    // The result is built while the group is still open, so elements created in a
                    // dry run can still be read. If Result throws (an undo plan that reaches
                    // outside the set), the finally block rolls the group back.
                    JsonObject result = Result(set, undo);
                    // A dry run undoes everything the steps did but still returns the report of
                    // what they would have done.
                    if (set.DryRun) group.RollBack();
                    else if (group.Assimilate() != TransactionStatus.Committed)
                        throw new BridgeException("ROLLED_BACK", "Revit did not keep the change set; nothing changed");
                    return result;
                }
                finally
                {
                    // Runs only when neither RollBack nor Assimilate has ended the group, that is,
                    // when an exception is leaving the try block.
                    if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                }
            }
        }

        /// In a workshared project, borrows the elements the change set names
        /// from the central model before anything changes. It refuses, naming
        /// the owners, when another user holds them, and it refuses when the
        /// central model holds a newer version of them.
        private void Borrow(ChangeSet set)
        {
            // Outside worksharing there is nothing to borrow or check.
            if (!document.IsWorkshared) return;
            var ids = new HashSet<ElementId>();
            foreach (Step step in set.Steps)
            {
                // Only steps that change the elements they name need those elements borrowed.
                if (!step.ChangesNamedElements) continue;
                foreach (string reference in step.Elements.Where(r => !r.StartsWith("@", StringComparison.Ordinal)))
                {
                    // A reference that finds nothing is passed over here; Resolve decides later
                    // whether a missing element fails the step.
                    Element element = find.Element(reference);
                    if (element != null) ids.Add(element.Id);
                }
            }
            if (ids.Count == 0) return;

            List<ElementId> unborrowable;
            if (set.DryRun)
                // A dry run writes nothing, so it borrows nothing; it only asks
                // whether another user holds the elements.
                unborrowable = ids.Where(id =>
                        WorksharingUtils.GetCheckoutStatus(document, id, out _)
                        == CheckoutStatus.OwnedByOtherUser)
                    .ToList();
            else
            {
                // CheckoutElements returns the ids Revit holds for this user after the call; any
                // id asked for but not among them could not be borrowed.
                ICollection<ElementId> got;
                try { got = WorksharingUtils.CheckoutElements(document, ids); }
                catch (Autodesk.Revit.Exceptions.ApplicationException exc)
                {
                    throw new BridgeException("FAILED",
                        "Revit could not borrow the elements from the central model: " + exc.Message);
                }
                var held = new HashSet<ElementId>(got);
                unborrowable = ids.Where(id => !held.Contains(id)).ToList();
            }
            if (unborrowable.Count > 0)
            {
                // Each entry reads "uniqueId: owner", with "another user" when Revit gives no
                // owner. The message keeps only the distinct owner parts, so "a1: userX" and "b2:
                // userX" give "2 element(s) belong to userX right now", with both entries as
                // details.
                var who = unborrowable.Select(id =>
                {
                    string owner;
                    try { owner = WorksharingUtils.GetWorksharingTooltipInfo(document, id).Owner; }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { owner = ""; }
                    // An element that no longer resolves yields an entry that starts with ": ",
                    // which the owner extraction still handles.
                    return document.GetElement(id)?.UniqueId + ": "
                        + (string.IsNullOrEmpty(owner) ? "another user" : owner);
                }).ToList();
                throw new BridgeException("NOT_OWNED",
                    string.Format("{0} element(s) belong to {1} right now", unborrowable.Count,
                        string.Join(", ", who.Select(d => d.Substring(d.IndexOf(": ", StringComparison.Ordinal) + 2)).Distinct())),
                    who);
            }

            // An element that was changed in the central model since the last
            // reload would make an edit the central model cannot accept; say
            // so now.
            var stale = ids.Where(id => WorksharingUtils.GetModelUpdatesStatus(document, id)
                                        == ModelUpdatesStatus.UpdatedInCentral).ToList();
            // Also checked in a dry run, and only after borrowing succeeded or ownership was
            // confirmed.
            if (stale.Count > 0)
                throw new BridgeException("NOT_OWNED",
                    string.Format("{0} element(s) were changed in the central model; reload the latest changes in Revit first", stale.Count),
                    stale.Select(id => document.GetElement(id)?.UniqueId + ": changed in central").ToList());
        }

        /// A step changes the model alone or not at all. `createStair` runs in
        /// its own stairs edit scope, which also commits into the group, so a
        /// failed change set rolls back a stair that had already been created.
        private void RunStep(Step step, bool tolerateMissing)
        {
            // The Outcome collects this step's created and changed ids, warnings, extras and
            // reversal until Book merges them.
            List<Element> elements;
            var outcome = new Outcome(step);

            try
            {
                // A skipped step still goes through Record and Book with an empty outcome, so the
                // report keeps one record per step.
                if (!Resolve(step, tolerateMissing, out elements))
                {
                    outcome.Extras.Set("skipped", true);
                }
                else if (step is CreateStairStep stair)
                {
                    // The stair step manages its own transaction inside its stairs edit scope, so
                    // it bypasses InTransaction here.
                    CreateStair(stair, outcome);
                }
                else
                {
                    // The transaction is named from the step's index and op, for example "AlmeNex
                    // 3: createWall".
                    InTransaction(string.Format("AlmeNex {0}: {1}", step.Index, step.Op),
                        () => Execute(step, elements, outcome), outcome);
                }
            }
            catch (BridgeException ex) { throw ex.ForStep(step.Index); }
            catch (Exception ex) { throw new BridgeException("ROLLED_BACK", ex.Message).ForStep(step.Index); }

            // Recording happens only after the step succeeded, so later steps can refer to what
            // this one created.
            references.Record(step.Index, outcome.Created);
            Book(outcome);
        }

        /// <summary>
        /// Runs one step as its own transaction inside the group. Revit failures go to a collector
        /// instead of a dialog; an error fails the step, while warnings are kept.
        /// </summary>
        private void InTransaction(string name, Action work, Outcome outcome)
        {
            using (var transaction = new Transaction(document, name))
            {
                // The collector gathers the failures Revit raises during commit as errors and
                // warnings, which are read after Commit returns.
                var collector = new FailureCollector();
                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(collector);
                options.SetForcedModalHandling(false);
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);

                if (transaction.Start() != TransactionStatus.Started)
                    throw new BridgeException("FAILED", "Revit did not start the step");
                // On failure this transaction is rolled back before the exception moves on; the
                // group's finally in Run then undoes the earlier steps.
                try { work(); }
                catch { if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack(); throw; }

                TransactionStatus status = transaction.Commit();
                // An error the collector saw fails the step even when Commit reports Committed.
                // What was committed is then undone with the group, and the first error becomes
                // the message.
                if (collector.Errors.Count > 0 || status != TransactionStatus.Committed)
                    throw new BridgeException("ROLLED_BACK",
                        collector.Errors.FirstOrDefault() ?? ("Revit did not keep the step (" + status + ")"),
                        collector.Errors);
                // Warnings are passed on only for a step that was kept.
                outcome.Warnings.AddRange(collector.Warnings);
            }
        }

        // ------------------------------------------------------------ elements

        private bool Resolve(Step step, bool tolerateMissing, out List<Element> elements)
        {
            // Elements are collected in the order their references appear; references that resolve
            // to nothing are left out.
            elements = new List<Element>();
            List<string> references = step.Elements.ToList();
            foreach (string reference in references)
            {
                // this.references is the step-relative map; the local list of the same name holds
                // this step's raw references.
                string id = this.references.Resolve(reference, step.Index);
                Element element = find.Element(id);
                if (element != null) { elements.Add(element); continue; }
                // An '@' reference that resolves to nothing always fails the set, even when
                // missing elements are tolerated.
                if (reference.StartsWith("@", StringComparison.Ordinal))
                    throw new BridgeException("ROLLED_BACK", "'" + reference + "' no longer exists");
                if (!tolerateMissing) throw BridgeException.NotFound("no element with the id '" + reference + "'");
                // A tolerated missing element is reported under the step's location and otherwise
                // ignored.
                missed.Add(step.Where + ": " + reference);
            }
            // A step that named elements, every one of which is missing, has
            // nothing to apply to and is skipped rather than run against an
            // empty selection.
            return references.Count == 0 || elements.Count > 0;
        }

        /// <summary>
        /// Merges one step's outcome into the run-wide lists, in step order.
        /// </summary>
        private void Book(Outcome outcome)
        {
            foreach (string id in outcome.Created) if (createdSet.Add(id)) created.Add(id);
            // An element created earlier in the run and changed by a later step is reported only
            // as created.
            foreach (string id in outcome.Changed)
                if (!createdSet.Contains(id) && changedSet.Add(id)) changed.Add(id);
            // Warnings are deduplicated across steps in the order first seen.
            foreach (string warning in outcome.Warnings) if (!warnings.Contains(warning)) warnings.Add(warning);
            // Every booked step adds a reversal list, even an empty one, so the lists stay aligned
            // with the steps.
            reversals.Add(outcome.Reversal);

            var record = new JsonObject().Set("op", outcome.Step.Op)
                .Set("created", outcome.Created.Cast<object>().ToList())
                .Set("changed", outcome.Changed.Cast<object>().ToList())
                .Set("warnings", outcome.Warnings.Cast<object>().ToList());
            // Step-specific extras such as skipped, type, view or deleted are added to the step's
            // record after the fixed keys.
            foreach (var extra in outcome.Extras) record.Set(extra.Key, extra.Value);
            stepResults.Add(record);
        }

        private JsonObject Result(ChangeSet set, string name)
        {
            // Something created and then deleted within the change set is gone
            // for good; naming it among the things it brought into being would
            // ask the caller to select an id that no longer exists.
            var createdElements = created.Where(id => !deletedSet.Contains(id))
                .Select(find.Element).Where(e => e != null).ToList();
            // Changed ids go through the same filters as created ones; an element that no longer
            // resolves is left out silently.
            var changedElements = changed.Where(id => !deletedSet.Contains(id))
                .Select(find.Element).Where(e => e != null).ToList();

            // Unique ids are read from the elements that still resolve, and these lists feed both
            // the report and the undo plan.
            var createdIds = createdElements.Select(e => e.UniqueId).ToList();
            var changedIds = changedElements.Select(e => e.UniqueId).ToList();

            // Owned starts with the created ids and adds every guarded dependent of a created
            // element once. The reach set keeps an id that is both created and a dependent from
            // appearing twice.
            var owned = new List<string>(createdIds);
            var reach = new HashSet<string>(createdIds, StringComparer.Ordinal);
            foreach (Element element in createdElements)
            {
                ICollection<ElementId> dependents;
                // An element whose dependents Revit cannot list contributes only itself.
                try { dependents = element.GetDependentElements(null); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }
                foreach (ElementId dependent in dependents)
                {
                    Element e = document.GetElement(dependent);
                    if (e == null || !Categories.Guarded(e)) continue;
                    if (reach.Add(e.UniqueId)) owned.Add(e.UniqueId);
                }
            }

            // The way back is planned before the group is kept, from the
            // reversals of every step and what this run created and changed.
            List<object> plan = AlmeNex.Bridge.UndoPlan.Build(reversals, createdIds, changedIds);
            // A plan that would touch anything outside what this run created
            // or changed is refused.
            var violations = AlmeNex.Bridge.UndoPlan.Violations(plan, createdIds, changedIds);
            if (violations.Count > 0)
                throw new BridgeException("FAILED",
                    "the way back would touch elements outside the change set; nothing changed",
                    violations);

            // nativeUndo is null for a dry run because the group it names is rolled back and
            // leaves no undo entry.
            return new JsonObject()
                .Set("applied", !set.DryRun)
                .Set("dryRun", set.DryRun)
                .Set("nativeUndo", set.DryRun ? null : name)
                .Set("steps", stepResults)
                .Set("created", createdElements.Select(e => (object)forms.Element(e)).ToList())
                .Set("changed", changedElements.Select(e => (object)forms.Element(e)).ToList())
                .Set("deleted", deleted)
                .Set("owned", owned.Cast<object>().ToList())
                .Set("warnings", warnings.Cast<object>().ToList())
                .Set("missed", missed.Cast<object>().ToList())
                .Set("notes", notes.Cast<object>().ToList())
                .Set("undo", new JsonObject().Set("steps", plan).Set("irreversible", irreversible));
        }

        // -------------------------------------------------------------- steps

        private void Execute(Step step, List<Element> elements, Outcome outcome)
        {
            // Dispatches on the step's class. Stairs never arrive here because RunStep sends them
            // to CreateStair, so they would hit the default.
            switch (step)
            {
                case CreateWallStep s: CreateWall(s, outcome); break;
                // Slab steps whose op is not createFloor are built as ceilings.
                case CreateSlabStep s: if (s.Op == "createFloor") CreateFloor(s, outcome); else CreateCeiling(s, outcome); break;
                case CreateRoofStep s: CreateRoof(s, outcome); break;
                case CreateRoomStep s: CreateRoom(s, outcome); break;
                // Resolve returns true for a step with references only when at least one element
                // was found, so elements[0] exists here.
                case CreateInsertStep s: CreateInsert(s, elements[0], outcome); break;
                case CreateColumnStep s: CreateColumn(s, outcome); break;
                case CreateBeamStep s: CreateBeam(s, outcome); break;
                case CreateObjectStep s: CreateObject(s, outcome); break;
                case CreateLevelStep s: CreateLevel(s, outcome); break;
                case CreateLineStep s: CreateLine(s, outcome); break;
                case CreateRegionStep s: CreateRegion(s, outcome); break;
                case CreateTextStep s: CreateText(s, outcome); break;
                case SetParametersStep s: SetParameters(s, elements[0], outcome); break;
                case SetTypeStep s: SetType(s, elements, outcome); break;
                // Move and copy share a step class and are told apart by op; any op other than
                // move copies.
                case MoveStep s: if (s.Op == "move") Move(s, elements, outcome); else Copy(s, elements, outcome); break;
                case RotateStep s: Rotate(s, elements, outcome); break;
                case DeleteStep s: Delete(s, elements, outcome); break;
                default: throw new BridgeException("UNKNOWN_COMMAND", "this extension does not make " + step.Op);
            }
        }

        // ------------------------------------------------------------- types

        private ElementType TypeFor(string name, IReadOnlyList<ElementType> candidates, ElementId defaultId,
            string what, Outcome outcome)
        {
            // Resolves a type by name among the candidates, or falls back to the project default
            // for that kind. Either way it records the type's label and unique id in the step's
            // extras.
            ElementType type;
            if (name != null)
            {
                type = find.Type(name, candidates, what, outcome.Step.Where);
            }
            else
            {
                // An invalid default id and a default that is not among the candidates are treated
                // alike: the step fails and shows up to Lookup.Shown candidate labels, sorted
                // without regard to case.
                var fallback = Ids.Valid(defaultId) ? document.GetElement(defaultId) as ElementType : null;
                if (fallback == null || !candidates.Any(c => c.Id == fallback.Id))
                    throw BridgeException.NotFound("no type given and the project has no default "
                        + what + " type; name one with type",
                        candidates.Select(Forms.Label).OrderBy(l => l, StringComparer.CurrentCultureIgnoreCase).Take(Lookup.Shown));
                type = fallback;
                // Using the default is flagged on the step and noted in the run's notes, so the
                // caller can see a type was chosen for it.
                outcome.Extras.Set("defaultType", true);
                notes.Add(outcome.Step.Where + ": no type given; used the project's default " + what
                    + " type '" + Forms.Label(type) + "'");
            }
            outcome.Extras.Set("type", Forms.Label(type));
            outcome.Extras.Set("typeId", type.UniqueId);
            return type;
        }

        /// <summary>
        /// Tries the categories in order and returns the first valid default family type. A
        /// category Revit rejects is skipped, and InvalidElementId means none has a default, which
        /// TypeFor then refuses. For columns, architectural columns are tried before structural
        /// ones.
        /// </summary>
        private ElementId DefaultFamilyType(params BuiltInCategory[] categories)
        {
            foreach (BuiltInCategory category in categories)
            {
                try
                {
                    ElementId id = document.GetDefaultFamilyTypeId(new ElementId(category));
                    if (Ids.Valid(id)) return id;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
            return ElementId.InvalidElementId;
        }

        private FamilySymbol Active(FamilySymbol symbol)
        {
            // An inactive symbol is activated and the document regenerated before it is placed; an
            // already active one is returned unchanged.
            if (!symbol.IsActive) { symbol.Activate(); document.Regenerate(); }
            return symbol;
        }

        // --------------------------------------------------------------- views

        private View DrawingView(string name, Step step)
        {
            // With no view named, the active view is used; a view that does not take 2D elements
            // is refused under the READ_ONLY code.
            View view = name != null ? find.View(name, step.Where) : ui.ActiveView;
            if (view == null) throw new BridgeException("READ_ONLY", "Revit has no active view; name a floor plan with view");
            if (!Lookup.TakesDrawing(view))
                throw new BridgeException("READ_ONLY", "the view '" + view.Name + "' (" + Forms.Kind(view)
                    + ") takes no 2D elements; open a floor plan or name one with view");
            return view;
        }

        /// The plane a 2D element is drawn on: the view's sketch plane, else
        /// its level, else the project's ground.
        private static double PlaneZ(View view)
        {
            try
            {
                // A view without a sketch plane, or one whose plane Revit cannot give, falls
                // through to the level and then to elevation 0.
                Plane plane = view.SketchPlane?.GetPlane();
                if (plane != null) return plane.Origin.Z;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            Level level = view.GenLevel;
            return level != null ? level.ProjectElevation : 0;
        }

        /// <summary>
        /// Revit's shortest allowed curve length, in internal units (feet); Segment reports it
        /// converted to millimetres.
        /// </summary>
        private double ShortCurve => application.Application.ShortCurveTolerance;

        private Line Segment(XYZ a, XYZ b, string what)
        {
            // Rejects two points closer than Revit's tolerance before Line.CreateBound is called,
            // so the error names which edge or segment was too short.
            if (a.DistanceTo(b) < ShortCurve)
                throw BridgeException.Invalid(string.Format("{0} is shorter than Revit allows ({1:0.##} mm)",
                    what, Si.M(ShortCurve) * 1000));
            return Line.CreateBound(a, b);
        }

        /// The outline, counter-clockwise, as a curve loop on the given
        /// plane, so the change set never has to know which direction Revit
        /// happens to want.
        private CurveLoop Loop(IReadOnlyList<Xy> outline, double z)
        {
            // Edge i joins point i to point i+1, with the modulo closing the loop. Four points
            // give edges 0-1, 1-2, 2-3 and 3-0, and a repeated point fails on the edge it makes
            // with itself.
            List<Xy> ccw = Geometry.CounterClockwise(outline);
            var loop = new CurveLoop();
            for (int i = 0; i < ccw.Count; i++)
                loop.Append(Segment(Si.At(ccw[i], z), Si.At(ccw[(i + 1) % ccw.Count], z),
                    "edge " + i + " of the outline"));
            return loop;
        }

        /// <summary>
        /// Copies the loop's curves into a CurveArray, the form NewFootPrintRoof and
        /// NewRoomBoundaryLines take.
        /// </summary>
        private static CurveArray Array(CurveLoop loop)
        {
            var array = new CurveArray();
            foreach (Curve curve in loop) array.Append(curve);
            return array;
        }

        /// <summary>
        /// Signed plan area of the polygon through each curve's start point; callers compare only
        /// its magnitude.
        /// </summary>
        private static double LoopArea(CurveLoop loop) =>
            Geometry.SignedArea(loop.Select(c => new Xy(c.GetEndPoint(0).X, c.GetEndPoint(0).Y)).ToList());

        // ------------------------------------------------------------ creation

        private void Created(Outcome outcome, Element element) => outcome.Created.Add(element.UniqueId);
        /// <summary>
        /// Listed at most once per step, even when a step touches the same element twice.
        /// </summary>
        private void Changed(Outcome outcome, Element element)
        {
            if (!outcome.Changed.Contains(element.UniqueId)) outcome.Changed.Add(element.UniqueId);
        }

        /// <summary>
        /// True unless an earlier step of this run created the element; what the current step
        /// creates is not in createdSet until Book runs.
        /// </summary>
        private bool Existing(string uniqueId) => !createdSet.Contains(uniqueId);

        private void CreateWall(CreateWallStep s, Outcome outcome)
        {
            // Height, location line and base are all measured from the base level's project
            // elevation.
            Level level = find.Level(s.Level, s.Where);
            Level top = s.TopLevel != null ? find.Level(s.TopLevel, s.Where) : null;
            double z = level.ProjectElevation;
            Line line = Segment(Si.At(s.Start, z), Si.At(s.End, z), "the wall");
            ElementType type = TypeFor(s.Type, Commands.TypesOf(find, "wall"),
                document.GetDefaultElementTypeId(ElementTypeGroup.WallType), "wall", outcome);
            // Connected to its top level, the height is the distance up to it,
            // and Revit keeps the two aligned when the level moves. Unconnected,
            // the height is literal.
            double height = s.Height != null ? Si.Ft(s.Height.Value)
                : Math.Max(top.ProjectElevation - z - Si.Ft(s.BaseOffset), Si.Ft(0.1));
            Wall wall = Wall.Create(document, line, type.Id, level.Id, height, Si.Ft(s.BaseOffset), s.Flip, s.Structural);
            if (top != null)
            {
                // Constrains the wall's top to the top level with no offset; if Revit rejects
                // either setting, the step fails.
                if (!Parameters.SetId(wall, BuiltInParameter.WALL_HEIGHT_TYPE, top.Id)
                    || !Parameters.SetLength(wall, BuiltInParameter.WALL_TOP_OFFSET, 0))
                    throw new BridgeException("ROLLED_BACK", "Revit did not take '" + top.Name + "' as the top of the wall");
            }
            Created(outcome, wall);
        }

        private void CreateFloor(CreateSlabStep s, Outcome outcome)
        {
            Level level = find.Level(s.Level, s.Where);
            // The outline is drawn counter-clockwise at the level's elevation, and the offset,
            // when given, is set afterwards as a parameter.
            CurveLoop loop = Loop(s.Outline, level.ProjectElevation);
            ElementType type = TypeFor(s.Type, Commands.TypesOf(find, "floor"),
                document.GetDefaultElementTypeId(ElementTypeGroup.FloorType), "floor", outcome);
            var floor = Floor.Create(document, new List<CurveLoop> { loop }, type.Id, level.Id);
            if (s.Offset != null && !Parameters.SetLength(floor, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, s.Offset.Value))
                throw new BridgeException("ROLLED_BACK", "Revit did not take the floor's offset");
            Created(outcome, floor);
        }

        private void CreateCeiling(CreateSlabStep s, Outcome outcome)
        {
            Level level = find.Level(s.Level, s.Where);
            // Built the same way as a floor, with the ceiling's own default type and offset
            // parameter.
            CurveLoop loop = Loop(s.Outline, level.ProjectElevation);
            ElementType type = TypeFor(s.Type, Commands.TypesOf(find, "ceiling"),
                document.GetDefaultElementTypeId(ElementTypeGroup.CeilingType), "ceiling", outcome);
            var ceiling = Ceiling.Create(document, new List<CurveLoop> { loop }, type.Id, level.Id);
            if (s.Offset != null && !Parameters.SetLength(ceiling, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, s.Offset.Value))
                throw new BridgeException("ROLLED_BACK", "Revit did not take the ceiling's offset");
            Created(outcome, ceiling);
        }

        private void CreateRoof(CreateRoofStep s, Outcome outcome)
        {
            Level level = find.Level(s.Level, s.Where);
            double z = level.ProjectElevation;
            CurveLoop loop = Loop(s.Outline, z);

            // An eave is the outline grown outwards: offset the loop in
            // whichever direction makes its area larger.
            if (s.Overhang != null && s.Overhang.Value > 0)
            {
                double d = Si.Ft(s.Overhang.Value);
                CurveLoop grown = CurveLoop.CreateViaOffset(loop, d, XYZ.BasisZ);
                // The direction CreateViaOffset grows in depends on the loop, so both signs are
                // tried. For a 10 m square with a 0.5 m overhang, the first try gives either 11 m
                // by 11 m (121 m²) or 9 m by 9 m (81 m²), and the 81 m² result is redone with the
                // opposite sign.
                if (Math.Abs(LoopArea(grown)) < Math.Abs(LoopArea(loop))) grown = CurveLoop.CreateViaOffset(loop, -d, XYZ.BasisZ);
                loop = grown;
            }

            var type = (RoofType)TypeFor(s.Type, Commands.TypesOf(find, "roof"),
                document.GetDefaultElementTypeId(ElementTypeGroup.RoofType), "roof", outcome);
            // Revit returns one model curve per footprint edge, and the loop below sets the slope
            // on each.
            FootPrintRoof roof = document.Create.NewFootPrintRoof(Array(loop), level, type, out ModelCurveArray lines);

            // The slope is an angle in degrees, and Revit takes it as rise over run, its tangent;
            // 30° becomes about 0.577. A missing, zero or negative slope leaves no edge defining
            // slope, so the roof is flat.
            double slope = s.Slope ?? 0;
            foreach (ModelCurve line in lines)
            {
                roof.set_DefinesSlope(line, slope > 0);
                if (slope > 0) roof.set_SlopeAngle(line, Math.Tan(Si.Radians(slope)));
            }
            Created(outcome, roof);
        }

        private void CreateRoom(CreateRoomStep s, Outcome outcome)
        {
            Level level = find.Level(s.Level, s.Where);
            double z = level.ProjectElevation;
            var createdExtra = new List<Element>();

            Xy point;
            if (s.Outline != null)
            {
                // Room separation lines are drawn in a floor plan of the level.
                ViewPlan view = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel != null
                        && v.GenLevel.Id == level.Id)
                    .OrderBy(v => Ids.Value(v.Id)).FirstOrDefault()
                    ?? throw BridgeException.NotFound("the level '" + level.Name + "' has no floor plan to draw the room's boundary in");

                var sketch = SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z)));
                // Each boundary line Revit draws is collected and later reported as created by
                // this step along with the room.
                foreach (ModelCurve line in document.Create.NewRoomBoundaryLines(sketch, Array(Loop(s.Outline, z)), view))
                    createdExtra.Add(line);
                // Regenerating before the room is placed lets Revit see the new boundary lines
                // when it fills the room.
                document.Regenerate();

                if (s.Point != null && !Geometry.Contains(s.Outline, s.Point.Value))
                    throw BridgeException.Invalid("point lies outside the outline");
                // Without a point, an interior point of the outline is used, so the room lands
                // inside the new boundary.
                point = s.Point ?? Geometry.InteriorPoint(s.Outline);
            }
            else point = s.Point.Value;

            Room room = document.Create.NewRoom(level, new UV(Si.Ft(point.X), Si.Ft(point.Y)))
                ?? throw new BridgeException("ROLLED_BACK", "Revit made no room at that point");
            // The name is written through the room name parameter; a parameter Revit lacks or
            // refuses fails the step.
            if (s.Name != null && !(room.get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(s.Name) ?? false))
                throw new BridgeException("ROLLED_BACK", "Revit did not take the room's name");
            if (s.Number != null) room.Number = s.Number;

            Created(outcome, room);
            foreach (Element extra in createdExtra) Created(outcome, extra);
        }

        // --------------------------------------------------------- hosted insert

        private void CreateInsert(CreateInsertStep s, Element host, Outcome outcome)
        {
            bool door = s.Op == "createDoor";
            var wall = host as Wall;
            LocationCurve location;
            // The host must be a wall whose location is a curve; anything else is refused before
            // any placement.
            if (wall == null || (location = wall.Location as LocationCurve)?.Curve == null)
                throw BridgeException.Invalid("wall '" + s.Wall + "' is not a wall with a location line");
            Curve curve = location.Curve;

            XYZ point;
            if (s.At != null)
            {
                // "at" is a distance in metres from the wall's start. A 5 m wall with at 2
                // evaluates at normalized parameter 0.4, and values past the end beyond a 1e-9 ft
                // margin are refused.
                double at = Si.Ft(s.At.Value);
                if (at > curve.Length + 1e-9)
                    throw BridgeException.Invalid("at is " + s.At.Value + " m, but the wall is " + Si.M(curve.Length) + " m long");
                point = curve.Evaluate(curve.Length > 0 ? at / curve.Length : 0, true);
            }
            else
            {
                // The point is lifted to the wall line's height and projected onto it; it may lie
                // at most half the wall's width plus 5 cm off the line, so 0.2 m for a 0.3 m wall.
                XYZ on = Si.At(s.Point.Value, curve.GetEndPoint(0).Z);
                IntersectionResult project = curve.Project(on)
                    ?? throw BridgeException.Invalid("point does not lie on the wall");
                double limit = wall.Width / 2 + Si.Ft(0.05);
                if (project.Distance > limit)
                    throw BridgeException.Invalid("point is " + Si.M(project.Distance) + " m away from the wall");
                point = project.XYZPoint;
            }

            Level level = document.GetElement(wall.LevelId) as Level
                ?? throw BridgeException.Invalid("the wall has no level");
            // Keep the point's plan position and take the wall's elevation, so
            // a point measured on a view of another level cannot slide the
            // opening off the wall.
            point = new XYZ(point.X, point.Y, level.ProjectElevation);

            var category = door ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
            // The door or window type falls back to the project's default family type for that
            // category when none is named, and is activated before placing.
            FamilySymbol type = Active((FamilySymbol)TypeFor(s.Type, Commands.TypesOf(find, door ? "door" : "window"),
                DefaultFamilyType(category), door ? "door" : "window", outcome));

            // Placed with the wall as host at the level, so Revit cuts the opening into that wall.
            FamilyInstance instance = document.Create.NewFamilyInstance(point, type, wall, level, StructuralType.NonStructural);

            // Only a requested sill height is written; a type that cannot take it fails the step.
            if (s.Sill != null && !Parameters.SetLength(instance, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, s.Sill.Value))
                throw BridgeException.Invalid("the window type '" + Forms.Label(type) + "' has no sill height that can be set");
            if (s.Flip)
            {
                if (!instance.CanFlipFacing) throw BridgeException.Invalid("'" + Forms.Label(type) + "' cannot be flipped");
                instance.flipFacing();
            }
            Created(outcome, instance);
            // The host gained an opening, so it is reported as changed too.
            Changed(outcome, wall);
        }

        private void CreateColumn(CreateColumnStep s, Outcome outcome)
        {
            Level level = find.Level(s.Level, s.Where);
            Level top = s.TopLevel != null ? find.Level(s.TopLevel, s.Where) : null;
            // The type is looked up among column types, with the architectural default tried
            // before the structural one.
            FamilySymbol type = Active((FamilySymbol)TypeFor(s.Type, Commands.TypesOf(find, "column"),
                DefaultFamilyType(BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns),
                "column", outcome));

            // A structural column is placed as a structural column; an
            // architectural one is not structural.
            StructuralType structural = Ids.Is(type, BuiltInCategory.OST_StructuralColumns)
                ? StructuralType.Column : StructuralType.NonStructural;

            XYZ point = Si.At(s.Point, level.ProjectElevation);
            FamilyInstance column = document.Create.NewFamilyInstance(point, type, level, structural);

            // With a top level the column runs up to it; with only a height it
            // runs from its own level by that much.
            if (top != null
                ? !(Parameters.SetId(column, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, top.Id)
                    && Parameters.SetLength(column, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, 0))
                : s.Height != null && !(Parameters.SetId(column, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, level.Id)
                    && Parameters.SetLength(column, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, s.Height.Value)))
                throw new BridgeException("ROLLED_BACK", "Revit did not take the column's height");
            // Rotation is in degrees about a vertical axis through the insertion point; zero or
            // none leaves the column as placed.
            if (s.Rotation != null && s.Rotation.Value != 0)
                ElementTransformUtils.RotateElement(document, column.Id, Line.CreateBound(point, point + XYZ.BasisZ),
                    Si.Radians(s.Rotation.Value));
            Created(outcome, column);
        }

        private void CreateBeam(CreateBeamStep s, Outcome outcome)
        {
            Level level = find.Level(s.Level, s.Where);
            double z = level.ProjectElevation;
            Line line = Segment(Si.At(s.Start, z), Si.At(s.End, z), "the beam");
            FamilySymbol type = Active((FamilySymbol)TypeFor(s.Type, Commands.TypesOf(find, "beam"),
                DefaultFamilyType(BuiltInCategory.OST_StructuralFraming), "beam", outcome));
            // The beam follows the segment at the level's elevation; an offset, when given, is
            // written to both end elevations so the beam stays level.
            FamilyInstance beam = document.Create.NewFamilyInstance(line, type, level, StructuralType.Beam);
            if (s.Offset != null && s.Offset.Value != 0
                && !(Parameters.SetLength(beam, BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, s.Offset.Value)
                    && Parameters.SetLength(beam, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION, s.Offset.Value)))
                throw new BridgeException("ROLLED_BACK", "Revit did not take the beam's offset");
            Created(outcome, beam);
        }

        /// Revit builds stairs only inside a stairs edit scope, so this step
        /// opens one around its own transaction. Any failure cancels the
        /// scope and, with the group, everything committed before it.
        private void CreateStair(CreateStairStep s, Outcome outcome)
        {
            Level level = find.Level(s.Level, s.Where);
            Level top;
            if (s.TopLevel != null)
            {
                top = find.Level(s.TopLevel, s.Where);
                // An explicit top level must lie strictly above the base level.
                if (top.ProjectElevation <= level.ProjectElevation)
                    throw BridgeException.Invalid("topLevel '" + top.Name + "' does not lie above '" + level.Name + "'");
            }
            else
            {
                // Without a top level, the nearest level more than 1e-6 ft above the base is used.
                top = Enumerable.Where(find.Levels(), l => l.ProjectElevation > level.ProjectElevation + 1e-6)
                    .OrderBy(l => l.ProjectElevation).FirstOrDefault()
                    ?? throw BridgeException.Invalid("Revit starts a stair only between two levels and there is none above '"
                        + level.Name + "'; give topLevel");
            }

            ElementType type = TypeFor(s.Type, Commands.TypesOf(find, "stair"),
                document.GetDefaultElementTypeId(ElementTypeGroup.StairsType), "stair", outcome);

            string name = string.Format("AlmeNex {0}: createStair", s.Index);
            var collector = new FailureCollector();
            ElementId stairsId;
            Element stairs;
            using (var scope = new StairsEditScope(document, name))
            {
                try
                {
                    // The edit scope creates the stairs element between the two levels; the run
                    // and settings go in through a regular step transaction inside the scope.
                    stairsId = scope.Start(level.Id, top.Id);
                    InTransaction(name, () =>
                    {
                        var element = document.GetElement(stairsId) as Autodesk.Revit.DB.Architecture.Stairs
                            ?? throw new BridgeException("ROLLED_BACK", "Revit made no stair");
                        // The stair is switched to the resolved type only when Revit began it with
                        // another one.
                        if (element.GetTypeId() != type.Id) element.ChangeTypeId(type.Id);
                        // A given height detaches the stair's top from the
                        // level before the height is set.
                        if (s.Height != null
                            && !(Parameters.SetId(element, BuiltInParameter.STAIRS_TOP_LEVEL_PARAM,
                                    ElementId.InvalidElementId)
                                && Parameters.SetLength(element, BuiltInParameter.STAIRS_STAIRS_HEIGHT, s.Height.Value)))
                            throw new BridgeException("ROLLED_BACK", "Revit did not take the stair's height");

                        double z = level.ProjectElevation;
                        // The run is a straight, centre-justified run along the segment at the
                        // base level's elevation; a width, when given, sets the actual run width.
                        StairsRun run = StairsRun.CreateStraightRun(document, stairsId,
                            Segment(Si.At(s.Start, z), Si.At(s.End, z), "the run"), StairsRunJustification.Center);
                        if (s.Width != null) run.ActualRunWidth = Si.Ft(s.Width.Value);
                    }, outcome);
                    // Committing the scope sends its failures to a separate collector, whose
                    // errors are checked only after the scope is disposed.
                    scope.Commit(collector);
                }
                catch
                {
                    // Cancelling an active scope on any failure discards the half-built stair
                    // before the group's rollback undoes earlier steps.
                    if (scope.IsActive) scope.Cancel();
                    throw;
                }
            }
            if (collector.Errors.Count > 0)
                throw new BridgeException("ROLLED_BACK", collector.Errors[0], collector.Errors);
            outcome.Warnings.AddRange(collector.Warnings);

            // The stair is looked up again after the scope closes; if it is gone, the step fails.
            stairs = document.GetElement(stairsId) ?? throw new BridgeException("ROLLED_BACK", "Revit did not keep the stair");
            Created(outcome, stairs);
            // The railings Revit adds with the stair were created by this step
            // too.
            foreach (ElementId railingId in ((Autodesk.Revit.DB.Architecture.Stairs)stairs).GetAssociatedRailings())
            {
                Element railing = document.GetElement(railingId);
                if (railing != null) Created(outcome, railing);
            }
        }

        private void CreateObject(CreateObjectStep s, Outcome outcome)
        {
            Level level = find.Level(s.Level, s.Where);
            // Any model family symbol except doors and windows, which need a
            // wall to host them.
            var types = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(f => f.Category != null && f.Category.CategoryType == CategoryType.Model
                    && !Ids.Is(f, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows))
                .Cast<ElementType>().ToList();
            // No default type is offered, so an object step that names no type fails with the
            // candidate list.
            var type = (FamilySymbol)TypeFor(s.Type, types, ElementId.InvalidElementId, "object", outcome);
            FamilyPlacementType placement = type.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid;
            // Only one-level-based families are placed, at the point on the level's elevation;
            // other placement kinds are refused by name.
            if (placement != FamilyPlacementType.OneLevelBased)
                throw BridgeException.Invalid("'" + Forms.Label(type) + "' is placed " + placement
                    + "; createObject places level-based families only");
            Active(type);
            XYZ point = Si.At(s.Point, level.ProjectElevation);
            var instance = document.Create.NewFamilyInstance(point, type, level, StructuralType.NonStructural);
            // An optional rotation in degrees turns the instance about a vertical axis through its
            // point.
            if (s.Rotation != null && s.Rotation.Value != 0)
                ElementTransformUtils.RotateElement(document, instance.Id, Line.CreateBound(point, point + XYZ.BasisZ),
                    Si.Radians(s.Rotation.Value));
            Created(outcome, instance);
        }

        private void CreateLevel(CreateLevelStep s, Outcome outcome)
        {
            // Names are compared exactly, so a level differing only in case is allowed.
            if (find.Levels().Any(l => l.Name == s.Name))
                throw BridgeException.Invalid("a level named '" + s.Name + "' exists already");

            double elevation = Si.Ft(s.Elevation);
            // The level's elevation and its project elevation can differ. After a regeneration the
            // level is shifted by the gap, so asking for 3 m while it reads 3.5 m lowers its
            // elevation by 0.5 m.
            Level level = Level.Create(document, elevation);
            level.Name = s.Name;
            document.Regenerate();

            // Move the level until its project elevation is the one asked for.
            double wanted = elevation - level.ProjectElevation;
            if (Math.Abs(wanted) > 1e-9) { level.Elevation += wanted; document.Regenerate(); }
            Created(outcome, level);

            // The new level gets a floor plan view, from the default plan type or else the first
            // floor plan family type. The view is reported as created too, and a note is added
            // when no such type exists.
            ElementId plan = document.GetDefaultElementTypeId(ElementTypeGroup.ViewTypeFloorPlan);
            if (!Ids.Valid(plan))
                plan = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan)?.Id ?? ElementId.InvalidElementId;
            if (Ids.Valid(plan))
                Created(outcome, ViewPlan.Create(document, plan, level.Id));
            else
                notes.Add(s.Where + ": the project has no floor plan view type; the level '" + s.Name + "' has no plan view");
        }

        // ------------------------------------------------------------ drawing

        private void CreateLine(CreateLineStep s, Outcome outcome)
        {
            View view = DrawingView(s.View, s);
            double z = PlaneZ(view);
            // A closed polyline of n points gives n segments, with the last point joined back to
            // the first; an open one gives n-1. Four points closed make four detail lines.
            int legs = s.Closed ? s.Points.Count : s.Points.Count - 1;
            for (int i = 0; i < legs; i++)
            {
                Line line = Segment(Si.At(s.Points[i], z), Si.At(s.Points[(i + 1) % s.Points.Count], z),
                    "segment " + i);
                // Each segment becomes its own detail curve in the view, on the plane PlaneZ
                // found.
                Created(outcome, document.Create.NewDetailCurve(view, line));
            }
            outcome.Extras.Set("view", view.Name);
        }

        private void CreateRegion(CreateRegionStep s, Outcome outcome)
        {
            View view = DrawingView(s.View, s);
            ElementType type = TypeFor(s.Type, Commands.TypesOf(find, "shape"),
                document.GetDefaultElementTypeId(ElementTypeGroup.FilledRegionType), "filled region", outcome);
            // The region's outline is drawn counter-clockwise on the view's plane and uses the
            // project's default filled region type when none is named.
            var region = FilledRegion.Create(document, type.Id, view.Id, new List<CurveLoop> { Loop(s.Outline, PlaneZ(view)) });
            Created(outcome, region);
            outcome.Extras.Set("view", view.Name);
        }

        private void CreateText(CreateTextStep s, Outcome outcome)
        {
            View view = DrawingView(s.View, s);
            ElementType type = TypeFor(s.Type, Commands.TypesOf(find, "text"),
                document.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType), "text", outcome);
            // The note is placed on the view's plane at the given point with the resolved text
            // type.
            var note = TextNote.Create(document, view.Id, Si.At(s.Point, PlaneZ(view)), s.Text, type.Id);
            Created(outcome, note);
            outcome.Extras.Set("view", view.Name);
        }

        // ---------------------------------------------------------- parameters

        private void SetParameters(SetParametersStep s, Element element, Outcome outcome)
        {
            // For each key, collects the value it held before the first write, so the reversal can
            // restore it.
            var before = new JsonObject();
            foreach (var change in s.Values)
            {
                Parameter parameter = Parameters.Find(element, change.Key, s.Where);
                // Whether there is a value to put back; a string or an id
                // parameter always holds one.
                bool hadValue = parameter.StorageType == StorageType.String
                    || parameter.StorageType == StorageType.ElementId || parameter.HasValue;
                // The previous value is read before the write, which the reversal depends on.
                object previous = Parameters.Value(document, parameter);
                Parameters.Write(document, parameter, change.Value, s.Where);

                // A newly created element has no "before" worth reporting.
                if (Existing(element.UniqueId))
                {
                    // A value is recorded only the first time a key appears; a parameter that was
                    // empty before cannot be put back and is listed as irreversible.
                    if (hadValue && !before.Has(change.Key)) before.Set(change.Key, previous);
                    else if (!hadValue)
                        irreversible.Add(new JsonObject().Set("step", s.Index)
                            .Set("reason", "parameter '" + change.Key + "' had no value before"));
                }
            }
            Changed(outcome, element);
            // One reversal entry restores all recorded values of this element together; it is left
            // out when nothing could be recorded.
            if (before.Count > 0)
                outcome.Reversal.Add(new JsonObject().Set("op", "setParameters").Set("id", element.UniqueId)
                    .Set("values", before));
        }

        private void SetType(SetTypeStep s, List<Element> elements, Outcome outcome)
        {
            // Reversals are grouped by the previous type's unique id, so three walls that came
            // from types A, A and B give two setType entries.
            var byOldType = new Dictionary<string, List<object>>(StringComparer.Ordinal);
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (Element element in elements)
            {
                ICollection<ElementId> valid = element.GetValidTypes();
                if (valid == null || valid.Count == 0) throw BridgeException.Invalid("'" + element.UniqueId + "' has no other types to change to");
                var candidates = valid.Select(document.GetElement).OfType<ElementType>().ToList();
                // The new type is resolved separately for each element among the types Revit
                // allows for it.
                ElementType type = find.Type(s.Type, candidates, Categories.Of(element), s.Where);
                names.Add(Forms.Label(type));

                var current = document.GetElement(element.GetTypeId()) as ElementType;
                // An element already on the requested type is left alone and is neither changed
                // nor reversed.
                if (current != null && current.Id == type.Id) continue;

                string before = element.UniqueId;
                ElementId oldId = element.Id;
                ElementId newId = element.ChangeTypeId(type.Id);
                // Some type changes replace the element with a new one, which
                // deletes the one named; that is refused unless the change set
                // allows the deletion.
                if (Ids.Valid(newId) && newId != oldId && allowedDeletions != null
                    && !allowedDeletions.Contains(before))
                    throw new BridgeException("ROLLED_BACK", s.Where
                        + ": Revit replaced " + before + " while changing its type, which this change set may not delete; nothing changed");
                // When Revit returns a new element, that element is the one reported and reversed;
                // otherwise the original is.
                Element now = Ids.Valid(newId) ? document.GetElement(newId) : null;
                now = now ?? element;

                Changed(outcome, now);
                if (current != null && Existing(now.UniqueId))
                {
                    // An element created by this change set is undone by the
                    // step that made it, so it gets no reversal here.
                    if (!byOldType.TryGetValue(current.UniqueId, out List<object> group))
                        byOldType[current.UniqueId] = group = new List<object>();
                    group.Add(now.UniqueId);
                }
            }
            // A single shared label is reported as the step's type; when elements resolved to
            // different labels, none is.
            if (names.Count == 1) outcome.Extras.Set("type", names.First());
            foreach (var entry in byOldType)
                outcome.Reversal.Add(new JsonObject().Set("op", "setType").Set("ids", entry.Value).Set("type", entry.Key));
        }

        // ------------------------------------------------------------- moving

        private static List<object> Negated(double[] values) =>
            values.Select(v => (object)(v == 0 ? 0 : -v)).ToList();

        private void Move(MoveStep s, List<Element> elements, Outcome outcome)
        {
            // All named elements move together by one offset, the inverse of which is recorded for
            // the elements that existed before the run.
            ElementTransformUtils.MoveElements(document, elements.Select(e => e.Id).ToList(), Si.Offset(s.By));
            foreach (Element element in elements) Changed(outcome, element);
            var existing = elements.Where(e => Existing(e.UniqueId)).Select(e => (object)e.UniqueId).ToList();
            if (existing.Count > 0)
                outcome.Reversal.Add(new JsonObject().Set("op", "move").Set("ids", existing).Set("by", Negated(s.By)));
        }

        private void Rotate(RotateStep s, List<Element> elements, Outcome outcome)
        {
            // The axis is vertical through the centre at z 0, and the angle is in degrees. The
            // reversal turns the same elements back by the negated angle about the same centre.
            XYZ center = Si.At(s.Center, 0);
            ElementTransformUtils.RotateElements(document, elements.Select(e => e.Id).ToList(),
                Line.CreateBound(center, center + XYZ.BasisZ), Si.Radians(s.Angle));
            foreach (Element element in elements) Changed(outcome, element);
            var existing = elements.Where(e => Existing(e.UniqueId)).Select(e => (object)e.UniqueId).ToList();
            if (existing.Count > 0)
                outcome.Reversal.Add(new JsonObject().Set("op", "rotate").Set("ids", existing)
                    .Set("center", new List<object> { s.Center.X, s.Center.Y }).Set("angle", s.Angle == 0 ? 0 : -s.Angle));
        }

        private void Copy(MoveStep s, List<Element> elements, Outcome outcome)
        {
            // Copies are ordered by element id value, so they are listed as created in a fixed
            // order; a copy step writes no reversal.
            ICollection<ElementId> copies = ElementTransformUtils.CopyElements(document,
                elements.Select(e => e.Id).ToList(), Si.Offset(s.By));
            foreach (ElementId copy in copies.OrderBy(Ids.Value))
            {
                Element element = document.GetElement(copy);
                if (element != null) Created(outcome, element);
            }
        }

        private void Delete(DeleteStep s, List<Element> elements, Outcome outcome)
        {
            // The named elements and their guarded dependents are remembered
            // before deleting, so whatever Revit takes along can be reported.
            var known = new Dictionary<long, JsonObject>();
            void Remember(Element element)
            {
                long key = Ids.Value(element.Id);
                // Elements created earlier in the run and elements already remembered are not
                // recorded again.
                if (known.ContainsKey(key) || createdSet.Contains(element.UniqueId)) return;
                known[key] = new JsonObject().Set("id", element.UniqueId).Set("category",
                    element is View ? "view" : Categories.Of(element)).Set("name", SafeName(element));
            }

            foreach (Element element in elements)
            {
                Remember(element);
                ICollection<ElementId> dependents;
                // An element whose dependents Revit cannot list is still remembered, but its
                // dependents are not.
                try { dependents = element.GetDependentElements(null); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }
                foreach (ElementId id in dependents)
                {
                    Element dependent = document.GetElement(id);
                    if (dependent == null || !Categories.Guarded(dependent)) continue;
                    Remember(dependent);
                }
            }

            var named = elements.Select(e => e.UniqueId).ToList();
            // Revit returns every id it removed, the named elements and whatever went with them.
            ICollection<ElementId> removed = document.Delete(elements.Select(e => e.Id).ToList());

            int count = 0;
            foreach (ElementId id in removed)
            {
                JsonObject info;
                // Removed ids that were never remembered, such as unguarded dependents or elements
                // created in this run, are passed over without a report.
                if (!known.TryGetValue(Ids.Value(id), out info)) continue;
                string uniqueId = (string)info["id"];
                // Nothing the change set may not delete may be taken along
                // with what it names.
                if (allowedDeletions != null && !allowedDeletions.Contains(uniqueId))
                    throw new BridgeException("ROLLED_BACK", s.Where + ": Revit would also delete the "
                        + info["category"] + " " + uniqueId + ", which this change set may not delete; nothing changed");
                // Only records not already in deletedSet are added, and the count covers just
                // those.
                if (deletedSet.Add(uniqueId)) { deleted.Add(info); count++; }
            }
            // Every named element is marked deleted, including ones created earlier in the run, so
            // Result drops them from created and changed.
            foreach (string id in named) deletedSet.Add(id);

            outcome.Extras.Set("deleted", count);
            // Every delete step is listed as irreversible, whatever it removed.
            irreversible.Add(new JsonObject().Set("step", s.Index).Set("reason", "delete"));
        }

        private static string SafeName(Element element)
        {
            // A name Revit cannot give comes back as null instead of failing the delete.
            try { return element.Name; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
        }

        /// <summary>
        /// What one step did, kept apart from the run-wide lists until Book merges it. Created ids
        /// are added without a duplicate check, while Changed goes through the Changed helper,
        /// which keeps each id once.
        /// </summary>
        private sealed class Outcome
        {
            internal Outcome(Step step) { Step = step; }
            internal Step Step { get; }
            internal List<string> Created { get; } = new List<string>();
            internal List<string> Changed { get; } = new List<string>();
            internal List<string> Warnings { get; } = new List<string>();
            internal JsonObject Extras { get; } = new JsonObject();
            internal List<JsonObject> Reversal { get; } = new List<JsonObject>();
        }
    }
}
