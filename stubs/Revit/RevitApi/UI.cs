// Stand-in for Revit's application services and UI API (not the real RevitAPI/RevitAPIUI): the
// application, the open document's window state, selection and external events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        /// <summary>
        /// These are fixed values here. Revit reports the version, build and language of the
        /// application that is running.
        /// </summary>
        public string VersionNumber => "2026";
        public string VersionBuild => "26.0.4.409";
        public LanguageType Language => LanguageType.English_USA;
    }

    public partial class Application : ControlledApplication
    {
        internal const double ShortCurveToleranceFeet = 0.00256026455729167;
        public double ShortCurveTolerance => ShortCurveToleranceFeet;

        /// <summary>A new project as the default template gives one.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var document = new Document(this, "Project1", unitSystem);
            using (var transaction = new Transaction(document, "New project"))
            {
                transaction.Start();
                Template.Fill(document);
                transaction.Commit();
            }
            document.Saved();
            return document;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private List<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.Distinct().ToList();
    }
}

namespace Autodesk.Revit.UI
{
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public partial class UIControlledApplication
    {
        public UIControlledApplication(ApplicationServices.ControlledApplication application) { ControlledApplication = application; }
        public ApplicationServices.ControlledApplication ControlledApplication { get; }
    }

    public partial class UIApplication
    {
        [ThreadStatic] private static UIApplication current;

        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        /// <summary>What waits to run on the API thread.</summary>
        internal BlockingCollection<Action> Posted { get; } = new BlockingCollection<Action>();

        /// <summary>The application whose API thread this is.</summary>
        internal static UIApplication OnThisThread => current;
        internal void Enter() => current = this;

        /// <summary>Shows the document in its window, opened at its first floor plan.</summary>
        internal void Open(Document document)
        {
            ActiveUIDocument = new UIDocument(document);
            ActiveUIDocument.ActiveView = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<View>()
                .First(v => v.ViewType == ViewType.FloorPlan);
        }

        /// <summary>Runs what was posted to the API thread, waiting at most the given time for it.</summary>
        internal bool RunNext(TimeSpan wait)
        {
            if (!Posted.TryTake(out var work, wait)) return false;
            work();
            return true;
        }
    }

    public partial class UIView
    {
        private XYZ min;
        private XYZ max;

        internal UIView(View view)
        {
            ViewId = view.Id;
            var boxes = new FilteredElementCollector(view.Document).WhereElementIsNotElementType()
                .Select(e => e.get_BoundingBox(view)).Where(b => b != null).ToList();
            min = boxes.Count == 0 ? new XYZ(-50, -50, 0) : new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), 0);
            max = boxes.Count == 0 ? new XYZ(50, 50, 0) : new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), 0);
        }

        public ElementId ViewId { get; }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { min, max };
        internal double Aspect() => (max.Y - min.Y) / (max.X - min.X);

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            min = new XYZ(Math.Min(viewCorner1.X, viewCorner2.X), Math.Min(viewCorner1.Y, viewCorner2.Y), Math.Min(viewCorner1.Z, viewCorner2.Z));
            max = new XYZ(Math.Max(viewCorner1.X, viewCorner2.X), Math.Max(viewCorner1.Y, viewCorner2.Y), Math.Max(viewCorner1.Z, viewCorner2.Z));
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document || value.IsTemplate || !value.IsValidObject)
                    throw new Exceptions.ArgumentException("The view cannot be made active.");
                if (Document.Windows.All(v => v.ViewId != value.Id)) Document.Windows.Add(new UIView(value));
                Document.ActiveView = value;
            }
        }

        public IList<UIView> GetOpenUIViews() => Document.Windows.Where(v => Document.GetElement(v.ViewId) != null).ToList();

        /// <summary>Zooms the active window to the elements' boxes.</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            var boxes = elementIds.Select(Document.GetElement).Where(e => e != null).Select(e => e.get_BoundingBox(ActiveView)).Where(b => b != null).ToList();
            if (boxes.Count == 0) throw new Exceptions.ArgumentException("No element can be shown.");
            var window = Document.Windows.First(v => v.ViewId == ActiveView.Id);
            window.ZoomAndCenterRectangle(new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)));
        }

        /// <summary>
        /// This body is empty in this stub, so nothing is redrawn. In Revit this call redraws the
        /// active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    /// <summary>A request to run a handler on the API thread of the application that made it.</summary>
    public partial class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;
        private readonly UIApplication application;
        private int pending;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler, UIApplication application)
        {
            this.handler = handler;
            this.application = application;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            var application = UIApplication.OnThisThread
                ?? throw new Exceptions.InvalidOperationException("Attempting to create an ExternalEvent outside of a standard API execution");
            return new ExternalEvent(handler ?? throw new Exceptions.ArgumentNullException("handler"), application);
        }

        public ExternalEventRequest Raise()
        {
            if (disposed) return ExternalEventRequest.Denied;
            if (System.Threading.Interlocked.Exchange(ref pending, 1) == 1) return ExternalEventRequest.Pending;
            application.Posted.Add(() =>
            {
                System.Threading.Interlocked.Exchange(ref pending, 0);
                if (!disposed) handler.Execute(application);
            });
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => disposed = true;
    }
}
