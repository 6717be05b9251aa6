// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices and EditorInput namespaces (not the
// real AutoCAD API): the application, its documents, their locks and their editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["BLOCKEDITOR"] = (short)0,
            ["REFEDITNAME"] = "",
            ["HPNAME"] = "ANSI31",
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Version Version { get; set; } = new Version(25, 0, 0, 0);

        public static event EventHandler Idle;

        /// <summary>Called by the host's loop when nothing waits on its main thread.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Header values of the active drawing by their names; the others from the session.</summary>
        public static object GetSystemVariable(string name)
        {
            Database database = DocumentManager.MdiActiveDocument?.Database;
            switch (name.ToUpperInvariant())
            {
                case "DBMOD": if (database != null) return (short)database.Dbmod; break;
                case "DIMSCALE": if (database != null) return database.Dimscale; break;
                case "INSUNITS": if (database != null) return (short)database.Insunits; break;
                case "LUNITS": if (database != null) return (short)database.Lunits; break;
                case "MEASUREMENT": if (database != null) return (short)database.Measurement; break;
            }
            lock (Variables)
            {
                return Variables.TryGetValue(name, out object value) ? value : throw new AcException(ErrorStatus.InvalidInput, "no system variable " + name);
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    // AutoCAD's numeric values.
    public enum DocumentLockMode { NotLocked = 2, Read = 32, ProtectedAutoWrite = 20, AutoWrite = 1, Write = 4, ExclusiveWrite = 64 }

    public partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed partial class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; }

        // The stand-in never closes its drawing, so this event never comes.
        public event DocumentCollectionEventHandler DocumentToBeDestroyed { add { } remove { } }

        /// <summary>Opens a document on the database and puts it in front.</summary>
        public Document Add(Database database, string name)
        {
            // A drawing just opened counts as unchanged.
            database.Dbmod = 0;
            Document document = new Document(database, name);
            MdiActiveDocument = document;
            HostApplicationServices.WorkingDatabase = database;
            return document;
        }
    }

    /// <summary>A lock on the document, held until it is disposed.</summary>
    public sealed partial class DocumentLock : IDisposable
    {
        private readonly Document document;
        internal DocumentLock(Document document) { this.document = document; }
        public void Dispose() => document.Unlock(this);
    }

    public sealed partial class Document
    {
        private readonly Stack<int> dbmods = new Stack<int>();
        private readonly List<DocumentLock> locks = new List<DocumentLock>();

        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor();
        }

        public Database Database { get; }
        public string Name { get; }
        public Editor Editor { get; }
        public bool IsReadOnly { get; set; }
        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        public IntPtr UnmanagedObject { get; } = new IntPtr(Environment.TickCount64 & 0x7fffffff ^ 0x5a5a);

        /// <summary>
        /// The mode, command names and prompt flag are all ignored and a lock is always granted in
        /// this stub, unlike AutoCAD, where the mode decides what the lock allows and a conflicting
        /// lock can fail.
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            DocumentLock held = new DocumentLock(this);
            locks.Add(held);
            return held;
        }

        internal void Unlock(DocumentLock held) => locks.Remove(held);

        public void PushDbmod() => dbmods.Push(Database.Dbmod);
        public void PopDbmod() => Database.Dbmod = dbmods.Pop();

        /// <summary>A blank white picture of the asked size; nothing is rendered.</summary>
        public Bitmap CapturePreviewImage(uint width, uint height)
        {
            Bitmap picture = new Bitmap((int)width, (int)height);
            using (Graphics canvas = Graphics.FromImage(picture)) canvas.Clear(System.Drawing.Color.White);
            return picture;
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    // AutoCAD's numeric values.
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public partial class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>The document's editor: its implied selection and, per layout, its current view.</summary>
    public sealed partial class Editor
    {
        private ObjectId[] implied = new ObjectId[0];
        private readonly Dictionary<string, ViewTableRecord> views = new Dictionary<string, ViewTableRecord>(StringComparer.OrdinalIgnoreCase);

        public PromptSelectionResult SelectImplied()
        {
            ObjectId[] live = implied.Where(id => !id.IsNull && !id.IsErased).ToArray();
            return live.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(live));
        }

        public void SetImpliedSelection(ObjectId[] selected) => implied = (ObjectId[])selected.Clone();

        private string Current => LayoutManager.Current.CurrentLayout ?? "";

        public ViewTableRecord GetCurrentView()
        {
            ViewTableRecord view = views.TryGetValue(Current, out ViewTableRecord known) ? known : new ViewTableRecord();
            return (ViewTableRecord)DBObject.Copy(view);
        }

        public void SetCurrentView(ViewTableRecord view) => views[Current] = (ViewTableRecord)DBObject.Copy(view);

        /// <summary>
        /// Does nothing in this stub, while AutoCAD's Editor.UpdateScreen refreshes the drawing
        /// display.
        /// </summary>
        public void UpdateScreen() { }
    }
}
