// Stand-in for Revit's Document, transactions, failures and collectors (not the real RevitAPI):
// elements in memory, an undo log that transactions keep or roll back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private readonly Dictionary<string, Element> byUniqueId = new Dictionary<string, Element>(StringComparer.Ordinal);
        private readonly List<Action> undo = new List<Action>();
        private readonly Dictionary<ElementTypeGroup, ElementId> defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();
        private readonly Dictionary<long, ElementId> defaultFamilyTypes = new Dictionary<long, ElementId>();
        private readonly Units units;
        private long nextId = 100000;
        private bool closed;

        internal Document(ApplicationServices.Application application, string title, UnitSystem system)
        {
            Application = application;
            Title = title;
            units = new Units(system);
            DisplayUnitSystem = system == UnitSystem.Metric ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL;
            Create = new Creation.Document(this);
        }

        public ApplicationServices.Application Application { get; }
        public Creation.Document Create { get; }
        public string Title { get; }
        public string PathName { get; internal set; } = "";
        public bool IsWorkshared { get; internal set; }
        public bool IsModified { get; private set; }
        public bool IsReadOnly { get; internal set; }
        /// <summary>
        /// IsModelInCloud is always false in this stub, whereas Revit reports true for a model
        /// stored in the cloud.
        /// </summary>
        public bool IsModelInCloud => false;
        /// <summary>
        /// IsFamilyDocument is always false here, whereas Revit reports true when the document is a
        /// family document.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsValidObject => !closed;
        public DisplayUnit DisplayUnitSystem { get; }
        public Units GetUnits() => units;

        /// <summary>True while a transaction (or a stairs edit scope) is open.</summary>
        public bool IsModifiable => OpenTransactions > 0;

        internal int OpenTransactions { get; set; }
        internal List<(FailureSeverity Severity, string Text)> Failures { get; } = new List<(FailureSeverity, string)>();

        /// <summary>The view the user has open, kept here for exports of the current view.</summary>
        internal View ActiveView { get; set; }
        /// <summary>The open windows of the document, whose zoom an export of the visible region takes.</summary>
        internal List<Autodesk.Revit.UI.UIView> Windows { get; } = new List<Autodesk.Revit.UI.UIView>();

        internal void Close() => closed = true;
        internal void Saved() => IsModified = false;

        // --- elements -------------------------------------------------------

        public Element GetElement(ElementId id)
            => id != null && elements.TryGetValue(id.Value, out var element) ? element : null;

        public Element GetElement(string uniqueId)
            => uniqueId != null && byUniqueId.TryGetValue(uniqueId, out var element) ? element : null;

        internal IEnumerable<Element> Elements => elements.Values;
        internal bool Holds(Element element) => !closed && GetElement(element.Id) == element;

        /// <summary>Takes a new element in, under the next id.</summary>
        internal T Add<T>(T element) where T : Element
        {
            Modifying();
            element.Register(this, new ElementId(nextId++));
            Insert(element);
            Log(() => Remove(element));
            return element;
        }

        private void Insert(Element element)
        {
            elements[element.Id.Value] = element;
            byUniqueId[element.UniqueId] = element;
        }

        private void Remove(Element element)
        {
            elements.Remove(element.Id.Value);
            byUniqueId.Remove(element.UniqueId);
        }

        /// <summary>Every element that goes when this one goes, however far down.</summary>
        internal List<Element> Dependents(Element element)
        {
            var found = new List<Element>();
            var queue = new Queue<Element>(new[] { element });
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var other in elements.Values)
                    if (other != element && !found.Contains(other) && other.DependsOn(current))
                    {
                        found.Add(other);
                        queue.Enqueue(other);
                    }
            }
            return found;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            Modifying();
            var gone = new List<Element>();
            foreach (var id in elementIds)
            {
                var element = GetElement(id) ?? throw new Exceptions.ArgumentException("The element " + id + " is not in the document.");
                if (element is View view && view == ActiveView)
                    throw new Exceptions.ArgumentException("The active view cannot be deleted.");
                foreach (var e in new[] { element }.Concat(Dependents(element)))
                    if (!gone.Contains(e)) gone.Add(e);
            }
            foreach (var element in gone)
            {
                Remove(element);
                Log(() => Insert(element));
            }
            return gone.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Recomputes nothing in this stub, unlike Revit, which regenerates the model's geometry
        /// and dependent data. Only the checks of Modifying run here, and the document is marked
        /// modified.
        /// </summary>
        public void Regenerate() => Modifying();

        // --- defaults -------------------------------------------------------

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
            => defaultTypes.TryGetValue(defaultTypeId, out var id) && GetElement(id) != null ? id : ElementId.InvalidElementId;

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId) => defaultTypes[defaultTypeId] = typeId;

        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId)
        {
            if (!Enum.IsDefined(typeof(BuiltInCategory), (int)familyCategoryId.Value))
                throw new Exceptions.ArgumentException("familyCategoryId is not a category that takes family types.");
            return defaultFamilyTypes.TryGetValue(familyCategoryId.Value, out var id) && GetElement(id) != null ? id : ElementId.InvalidElementId;
        }

        public void SetDefaultFamilyTypeId(ElementId familyCategoryId, ElementId familyTypeId) => defaultFamilyTypes[familyCategoryId.Value] = familyTypeId;

        // --- the undo log ---------------------------------------------------

        internal void Modifying()
        {
            if (closed) throw new Exceptions.InvalidObjectException();
            if (OpenTransactions == 0) throw new Exceptions.ModificationOutsideTransactionException();
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The document is read-only.");
            IsModified = true;
        }

        internal void Log(Action reverse) => undo.Add(reverse);
        internal int Mark => undo.Count;

        internal void UndoTo(int mark)
        {
            for (int i = undo.Count - 1; i >= mark; i--) undo[i]();
            undo.RemoveRange(mark, undo.Count - mark);
        }

        // --- export ---------------------------------------------------------

        /// <summary>Writes each asked view as a blank PNG of the asked width, named as Revit names it.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            var views = options.ExportRange == ExportRange.SetOfViews
                ? options.Views.Select(GetElement).OfType<View>().ToList()
                : new List<View> { ActiveView ?? throw new Exceptions.InvalidOperationException("There is no active view.") };
            foreach (var view in views)
            {
                if (!view.CanBePrinted) throw new Exceptions.ArgumentException("The view '" + view.Name + "' cannot be printed.");
                // The visible region takes the window's zoom; otherwise the view's whole extent.
                double aspect = options.ExportRange == ExportRange.VisibleRegionOfCurrentView
                    ? Windows.First(w => w.ViewId == view.Id).Aspect() : view.Aspect();
                int width = options.PixelSize;
                int height = Math.Max(1, (int)Math.Round(width * aspect));
                if (options.FitDirection == FitDirectionType.Vertical) (width, height) = (Math.Max(1, (int)Math.Round(options.PixelSize / aspect)), options.PixelSize);
                string name = options.FilePath + " - " + view.ViewType + " - " + string.Concat(view.Name.Split(System.IO.Path.GetInvalidFileNameChars())) + ".png";
                // The file is always a PNG here. HLRandWFViewsFileType, ShadowViewsFileType,
                // ImageResolution and ZoomType are never read, whereas Revit writes the chosen
                // file type at the chosen resolution.
                System.IO.File.WriteAllBytes(name, Png.Blank(width, height));
            }
        }
    }

    public partial class ImageExportOptions
    {
        internal List<ElementId> Views { get; } = new List<ElementId>();
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ExportRange ExportRange { get; set; }
        public void SetViewsAndSheets(IList<ElementId> views) { Views.Clear(); Views.AddRange(views); }
    }

    /// <summary>A white PNG of the given size.</summary>
    internal static partial class Png
    {
        internal static byte[] Blank(int width, int height)
        {
            var raw = new byte[(width * 3 + 1) * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width * 3; x++) raw[y * (width * 3 + 1) + 1 + x] = 255;
            var packed = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Fastest, true))
                z.Write(raw, 0, raw.Length);
            var file = new System.IO.MemoryStream();
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, width);
            BigEndian(header, 4, height);
            header[8] = 8; header[9] = 2;
            Chunk(file, "IHDR", header);
            Chunk(file, "IDAT", packed.ToArray());
            Chunk(file, "IEND", new byte[0]);
            return file.ToArray();
        }

        private static void BigEndian(byte[] to, int at, int value)
        {
            to[at] = (byte)(value >> 24); to[at + 1] = (byte)(value >> 16); to[at + 2] = (byte)(value >> 8); to[at + 3] = (byte)value;
        }

        private static void Chunk(System.IO.Stream to, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            to.Write(head, 0, 8);
            to.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            BigEndian(tail, 0, (int)~crc);
            to.Write(tail, 0, 4);
        }
    }

    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { this.document = document; }

        public FilteredElementCollector WhereElementIsNotElementType() { tests.Add(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WhereElementIsElementType() { tests.Add(e => e is ElementType); return this; }
        public FilteredElementCollector OfClass(Type type) { tests.Add(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { tests.Add(new ElementCategoryFilter(category).Passes); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { tests.Add(filter.Passes); return this; }
        public Element FirstElement() => this.FirstOrDefault();

        /// <summary>
        /// Enumerates every element even when no filter was added, whereas Revit throws when a
        /// collector with no filter applied is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator()
            => document.Elements.Where(e => tests.All(t => t(e))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // --- transactions ---------------------------------------------------------

    public partial class Transaction : IDisposable
    {
        private readonly Document document;
        private FailureHandlingOptions options = new FailureHandlingOptions();
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private int mark;

        /// <summary>
        /// The name is dropped in this stub, whereas Revit keeps it as the transaction's name.
        /// </summary>
        public Transaction(Document document, string name) { this.document = document; }

        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => this.options = options;
        public bool HasStarted() => status != TransactionStatus.Uninitialized;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            if (document.IsReadOnly) throw new Exceptions.InvalidOperationException("The document is read-only.");
            mark = document.Mark;
            document.OpenTransactions++;
            document.Failures.Clear();
            return status = TransactionStatus.Started;
        }

        /// <summary>Hands the failures to the preprocessor; errors it leaves roll the change back.</summary>
        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            return Failures.Settle(document, options.Preprocessor) ? End(TransactionStatus.Committed) : RollBack();
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            document.UndoTo(mark);
            return End(TransactionStatus.RolledBack);
        }

        private TransactionStatus End(TransactionStatus ended)
        {
            document.OpenTransactions--;
            document.Failures.Clear();
            return status = ended;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private int mark;

        public TransactionGroup(Document document, string name) { this.document = document; }
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status != TransactionStatus.Uninitialized;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized) throw new Exceptions.InvalidOperationException("The group has already been started.");
            if (document.IsModifiable) throw new Exceptions.InvalidOperationException("A transaction is open.");
            mark = document.Mark;
            return status = TransactionStatus.Started;
        }

        /// <summary>
        /// Here this does the same as Commit, whereas Revit's Assimilate merges the group's
        /// transactions into a single undoable step.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started.");
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started.");
            document.UndoTo(mark);
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    // --- failures -------------------------------------------------------------

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// The value is ignored in this stub, unlike Revit, where it controls whether failures are
        /// handled modally.
        /// </summary>
        public FailureHandlingOptions SetForcedModalHandling(bool value) => this;
        /// <summary>
        /// The value is ignored here, whereas Revit uses it to decide whether failures are cleared
        /// after a rollback.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool value) => this;
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity severity;
        private readonly string text;
        internal FailureMessageAccessor(FailureSeverity severity, string text) { this.severity = severity; this.text = text; }
        public string GetDescriptionText() => text;
        public FailureSeverity GetSeverity() => severity;
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages;
        internal FailuresAccessor(IEnumerable<FailureMessageAccessor> messages) { this.messages = messages.ToList(); }
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning) throw new Exceptions.ArgumentException("Only warnings can be deleted.");
            messages.Remove(message);
        }
        public FailureSeverity GetSeverity() => messages.Count == 0 ? FailureSeverity.None : messages.Max(m => m.GetSeverity());
    }

    internal static partial class Failures
    {
        /// <summary>
        /// Whether the change may be kept: the preprocessor sees the failures first; errors left
        /// over roll it back, warnings left over are kept with it.
        /// </summary>
        internal static bool Settle(Document document, IFailuresPreprocessor preprocessor)
        {
            if (document.Failures.Count == 0) return true;
            var accessor = new FailuresAccessor(document.Failures.Select(f => new FailureMessageAccessor(f.Severity, f.Text)));
            if (preprocessor != null && preprocessor.PreprocessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack)
                return false;
            return accessor.GetSeverity() < FailureSeverity.Error;
        }

        internal static void Post(Document document, FailureSeverity severity, string text) => document.Failures.Add((severity, text));
    }

    // --- utilities --------------------------------------------------------------

    public static partial class ElementTransformUtils
    {
        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            document.Modifying();
            foreach (var element in Resolve(document, elementsToMove)) element.Transform(Transform.CreateTranslation(translation), 0);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
            => RotateElements(document, new List<ElementId> { elementToRotate }, axis, angle);

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            document.Modifying();
            // Revit rotates about any axis, but this stub refuses an axis that is not vertical.
            if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) > 1e-9) throw new Exceptions.ArgumentException("The axis must be vertical here.");
            var turn = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0));
            foreach (var element in Resolve(document, elementsToRotate)) element.Transform(turn, angle * Math.Sign(axis.Direction.Z));
        }

        /// <summary>Copies the elements, and what is hosted in them, moved by the translation.</summary>
        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            document.Modifying();
            var originals = Resolve(document, elementsToCopy).ToList();
            var copies = new Dictionary<ElementId, Element>();
            foreach (var original in originals)
            {
                if (copies.ContainsKey(original.Id)) continue;
                var copy = original.CopyState();
                if (copy is View || copy is Level) throw new Exceptions.ArgumentException("Views and levels are not copied here.");
                copies[original.Id] = document.Add(copy);
                copy.Transform(Transform.CreateTranslation(translation), 0);
            }
            foreach (var copy in copies.Values)
                if (copy.Get("HostId") is ElementId host && copies.TryGetValue(host, out var newHost)) copy.Put("HostId", newHost.Id);
            return copies.Values.Select(c => c.Id).ToList();
        }

        // The named elements and what is hosted in them, which goes along as in Revit.
        private static IEnumerable<Element> Resolve(Document document, ICollection<ElementId> ids)
        {
            var named = ids.Select(id => document.GetElement(id) ?? throw new Exceptions.ArgumentException("The element " + id + " is not in the document.")).ToList();
            return named.Concat(named.SelectMany(e => document.Elements.Where(h => h.Get("HostId") is ElementId host && host == e.Id))).Distinct().ToList();
        }
    }

    public partial class WorksharingTooltipInfo
    {
        internal WorksharingTooltipInfo(string owner) { Owner = owner; }
        public string Owner { get; }
    }

    /// <summary>Worksharing: every element is the user's own but those another user holds (Document.Borrowed).</summary>
    public static partial class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = document.Borrowed.TryGetValue(elementId.Value, out var other) ? other : "";
            return owner.Length > 0 ? CheckoutStatus.OwnedByOtherUser : CheckoutStatus.OwnedByCurrentUser;
        }

        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout)
        {
            if (!document.IsWorkshared) throw new Exceptions.ArgumentException("The document is not workshared.");
            return elementsToCheckout.Where(id => !document.Borrowed.ContainsKey(id.Value)).ToList();
        }

        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId)
            => new WorksharingTooltipInfo(document.Borrowed.TryGetValue(elementId.Value, out var other) ? other : "");

        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId)
            => document.ChangedInCentral.Contains(elementId.Value) ? ModelUpdatesStatus.UpdatedInCentral : ModelUpdatesStatus.CurrentWithCentral;
    }
}
