// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices core (not the real AutoCAD API):
// a database of objects by handle, symbol tables, dictionaries, layouts and transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    // AutoCAD's INSUNITS codes.
    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
        MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
        Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20,
        USSurveyFeet = 21, USSurveyInch = 22, USSurveyYard = 23, USSurveyMile = 24,
    }

    public enum MeasurementValue { English = 0, Metric = 1 }

    public partial struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>Names one object of a database; equal when they name the same object.</summary>
    public partial struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject target) { Target = target; }

        internal DBObject Target { get; }

        public static ObjectId Null => default;
        public bool IsNull => Target == null;
        public bool IsErased => Target != null && Target.IsErased;
        public Handle Handle => Target == null ? default : Target.Handle;
        public Database Database => Target?.Database;
        public RXClass ObjectClass => Target?.GetRXClass();

        public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Target == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Target);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    public partial class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();
        public int Count => ids.Count;
        public ObjectId this[int index] => ids[index];
        public int Add(ObjectId id) { ids.Add(id); return ids.Count - 1; }
        public IEnumerator<ObjectId> GetEnumerator() => ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An object of the database. Its state is its fields, which a transaction saves and restores.</summary>
    public abstract partial class DBObject : RXObject
    {
        internal Database database;
        internal long handle;
        internal ObjectId owner;
        internal bool erased;

        public Database Database => database;
        public ObjectId ObjectId => database == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId OwnerId => owner;
        public Handle Handle => new Handle(handle);
        public bool IsErased => erased;
        /// <summary>
        /// This gives the handle value as the pointer, where AutoCAD gives the address of the
        /// native object.
        /// </summary>
        public IntPtr UnmanagedObject => new IntPtr(handle);

        public void UpgradeOpen() => Database?.TransactionManager.Touched(this, true);

        public void Erase() => Erase(true);

        public virtual void Erase(bool erasing)
        {
            Database?.TransactionManager.Touched(this, true);
            erased = erasing;
        }

        public virtual object Clone()
        {
            DBObject copy = Copy(this);
            copy.database = null;
            copy.handle = 0;
            copy.owner = ObjectId.Null;
            copy.erased = false;
            return copy;
        }

        // Fields are copied one by one; lists and dictionaries are copied too, so that a saved
        // state does not share them with the live object.
        private static readonly Dictionary<Type, FieldInfo[]> FieldsOf = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldsOf)
            {
                if (FieldsOf.TryGetValue(type, out FieldInfo[] known)) return known;
                List<FieldInfo> all = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    all.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return FieldsOf[type] = all.ToArray();
            }
        }

        private static object Own(object value) =>
            value != null && value.GetType().IsGenericType && (value is IList || value is IDictionary)
                ? Activator.CreateInstance(value.GetType(), value) : value;

        internal static DBObject Copy(DBObject source)
        {
            DBObject copy = (DBObject)source.MemberwiseClone();
            foreach (FieldInfo field in Fields(source.GetType())) field.SetValue(copy, Own(field.GetValue(source)));
            return copy;
        }

        internal void Restore(DBObject saved)
        {
            foreach (FieldInfo field in Fields(GetType())) field.SetValue(this, Own(field.GetValue(saved)));
        }
    }

    /// <summary>The drawing: its objects by handle, its tables and its header values.</summary>
    public sealed partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long seed = 1;
        private UnitsValue insunits = UnitsValue.Undefined;

        /// <summary>
        /// Both arguments are ignored. Every database gets empty tables, an empty layout dictionary
        /// and layer 0, with no model space or paper space block, no Standard text style and no
        /// Continuous linetype. AutoCAD builds all of those when buildDefaultDrawing is true.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Add(new BlockTable(), ObjectId.Null);
            LayerTableId = Add(new LayerTable(), ObjectId.Null);
            LinetypeTableId = Add(new LinetypeTable(), ObjectId.Null);
            TextStyleTableId = Add(new TextStyleTable(), ObjectId.Null);
            DimStyleTableId = Add(new DimStyleTable(), ObjectId.Null);
            LayoutDictionaryId = Add(new DBDictionary(), ObjectId.Null);
            Layer(LayerTableRecord.Zero);
        }

        private void Layer(string name)
        {
            LayerTableRecord zero = new LayerTableRecord { Name = name };
            ((SymbolTable)LayerTableId.Target).Insert(zero);
            Clayer = zero.ObjectId;
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId LayoutDictionaryId { get; }
        /// <summary>
        /// The value comes from the tick count, not from a native address, so two databases made
        /// within the same tick share it.
        /// </summary>
        public IntPtr UnmanagedObject { get; } = new IntPtr(Environment.TickCount64 & 0x7fffffff);

        public string Filename { get; set; } = "";
        public int Lunits { get => lunits; set { lunits = value; Changed(4); } }
        private int lunits = 2;
        public MeasurementValue Measurement { get => measurement; set { measurement = value; Changed(4); } }
        private MeasurementValue measurement = MeasurementValue.Metric;
        public UnitsValue Insunits { get => insunits; set { insunits = value; Changed(4); } }
        public double Dimscale { get => dimscale; set { dimscale = value; Changed(4); } }
        private double dimscale = 1.0;
        public ObjectId CurrentSpaceId { get; set; }
        /// <summary>The layout whose tab is in front.</summary>
        internal ObjectId CurrentLayoutId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public double Textsize { get; set; } = 2.5;

        /// <summary>AutoCAD's DBMOD bits: 1 objects, 4 header variables.</summary>
        internal int Dbmod { get; set; }
        public bool Dirty => Dbmod != 0;

        internal void Changed(int bit) => Dbmod |= bit;

        /// <summary>Gives the object a handle and an owner.</summary>
        internal ObjectId Add(DBObject added, ObjectId ownerId)
        {
            if (added.database != null) throw new AcException(ErrorStatus.InvalidInput, "the object is already in a database");
            added.database = this;
            added.handle = seed++;
            added.owner = ownerId;
            added.erased = false;
            objects[added.handle] = added;
            // A new object joins the top transaction by itself here, so an abort takes it out
            // again. In AutoCAD the caller must add it with AddNewlyCreatedDBObject, and an object
            // that was never added stays in the database after an abort.
            TransactionManager.Created(added);
            return added.ObjectId;
        }

        internal void Remove(DBObject gone)
        {
            objects.Remove(gone.handle);
            gone.erased = true;
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = objects.TryGetValue(handle.Value, out DBObject found) ? found.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>
        /// This frees nothing, while AutoCAD releases the native database on dispose.
        /// </summary>
        public void Dispose() { }
    }

    public partial class TransactionManager
    {
        private readonly List<Transaction> open = new List<Transaction>();

        internal TransactionManager(Database database) { Database = database; }

        internal Database Database { get; }

        public Transaction TopTransaction => open.Count == 0 ? null : open[open.Count - 1];

        public virtual Transaction StartTransaction() => Started(new Transaction(this));
        public virtual OpenCloseTransaction StartOpenCloseTransaction() => (OpenCloseTransaction)Started(new OpenCloseTransaction(this));

        private Transaction Started(Transaction transaction) { open.Add(transaction); return transaction; }

        internal void Ended(Transaction transaction) => open.Remove(transaction);

        internal void Touched(DBObject target, bool write) => TopTransaction?.Keep(target, write);

        internal void Created(DBObject target) => TopTransaction?.AddNewlyCreatedDBObject(target, true);

        public DBObject GetObject(ObjectId id, OpenMode mode) =>
            (TopTransaction ?? throw new AcException(ErrorStatus.NotApplicable, "no transaction is open")).GetObject(id, mode);

        /// <summary>
        /// Both do nothing here; AutoCAD uses them to bring pending changes onto the screen.
        /// </summary>
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }
    }

    /// <summary>
    /// Keeps the state each object had when it was first opened through it: commit keeps what was
    /// done, abort puts every opened object back and takes created ones out of the database.
    /// </summary>
    public partial class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly Dictionary<DBObject, DBObject> saved = new Dictionary<DBObject, DBObject>(ReferenceEqualityComparer.Instance);
        private readonly List<DBObject> created = new List<DBObject>();
        private bool wrote;
        private bool ended;

        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public TransactionManager TransactionManager => manager;

        internal void Keep(DBObject target, bool write)
        {
            if (!saved.ContainsKey(target) && !created.Contains(target)) saved[target] = DBObject.Copy(target);
            wrote |= write;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new AcException(ErrorStatus.NullObjectId);
            DBObject target = id.Target;
            if (target.IsErased && !openErased) throw new AcException(ErrorStatus.WasErased);
            // An object opened ForRead can still be changed here without UpgradeOpen, because the
            // mode only sets the written flag. AutoCAD throws eNotOpenForWrite when such an object
            // is modified.
            Keep(target, mode == OpenMode.ForWrite);
            return target;
        }

        public void AddNewlyCreatedDBObject(DBObject target, bool add)
        {
            if (add && !created.Contains(target)) created.Add(target);
            wrote = true;
        }

        public virtual void Commit()
        {
            End();
            Transaction outer = manager.TopTransaction;
            if (outer != null)
            {
                // A nested commit hands its saved states to the transaction around it.
                foreach (KeyValuePair<DBObject, DBObject> pair in saved)
                    if (!outer.saved.ContainsKey(pair.Key) && !outer.created.Contains(pair.Key)) outer.saved[pair.Key] = pair.Value;
                foreach (DBObject made in created) if (!outer.created.Contains(made)) outer.created.Add(made);
                outer.wrote |= wrote;
            }
            else if (wrote)
            {
                manager.Database.Changed(1);
            }
        }

        public virtual void Abort()
        {
            End();
            foreach (KeyValuePair<DBObject, DBObject> pair in saved) pair.Key.Restore(pair.Value);
            foreach (DBObject made in created) made.Database?.Remove(made);
        }

        private void End()
        {
            if (ended) throw new AcException(ErrorStatus.NotApplicable, "the transaction has ended");
            ended = true;
            manager.Ended(this);
        }

        public void Dispose()
        {
            if (!ended) Abort();
        }
    }

    public sealed partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    // ---- symbol tables ------------------------------------------------------

    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal List<ObjectId> records = new List<ObjectId>();

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] =>
            Find(name)?.ObjectId ?? throw new AcException(ErrorStatus.KeyNotFound, "no record named '" + name + "'");

        private SymbolTableRecord Find(string name) =>
            records.Select(id => (SymbolTableRecord)id.Target)
                .FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId Add(SymbolTableRecord record)
        {
            Database?.TransactionManager.Touched(this, true);
            return Insert(record);
        }

        internal ObjectId Insert(SymbolTableRecord record)
        {
            if (string.IsNullOrEmpty(record.Name) || Has(record.Name))
                throw new AcException(ErrorStatus.DuplicateRecordName, "the name '" + record.Name + "' is empty or taken");
            ObjectId id = Database.Add(record, ObjectId);
            records.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
        public bool IsDependent => Name != null && Name.Contains('|');
    }

    public sealed partial class BlockTable : SymbolTable { }
    public sealed partial class LayerTable : SymbolTable { }
    public sealed partial class LinetypeTable : SymbolTable { }
    public sealed partial class TextStyleTable : SymbolTable { }
    public sealed partial class DimStyleTable : SymbolTable { }

    /// <summary>A block: model space, a paper space or a block definition, holding entities.</summary>
    public sealed partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal List<ObjectId> entities = new List<ObjectId>();

        public ObjectId LayoutId { get; set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => Name != null && Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        public bool IsFromExternalReference { get; set; }
        public bool IsDynamicBlock { get; set; }
        public Point3d Origin { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            Database.TransactionManager.Touched(this, true);
            ObjectId id = Database.Add(entity, ObjectId);
            entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class LayerTableRecord : SymbolTableRecord
    {
        internal const string Zero = "0";
        public Autodesk.AutoCAD.Colors.Color Color { get; set; } = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
        /// <summary>A layer made without a linetype draws Continuous.</summary>
        public ObjectId LinetypeObjectId
        {
            get => linetype.IsNull && Database?.LinetypeTableId.Target is LinetypeTable table && table.Has("Continuous") ? table["Continuous"] : linetype;
            set => linetype = value;
        }
        private ObjectId linetype;
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
    }

    public sealed partial class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
        public double PatternLength { get; set; }
        public int NumDashes { get; set; }
    }

    public sealed partial class TextStyleTableRecord : SymbolTableRecord
    {
        /// <summary>A fixed height, or zero when texts give their own.</summary>
        public double TextSize { get; set; }
    }

    public sealed partial class DimStyleTableRecord : SymbolTableRecord
    {
        public int Dimdec { get; set; } = 2;
    }

    // ---- dictionaries and layouts -------------------------------------------

    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>();


        public ObjectId SetAt(string key, DBObject value)
        {
            Database.TransactionManager.Touched(this, true);
            ObjectId id = value.Database == null ? Database.Add(value, ObjectId) : value.ObjectId;
            entries[key] = id;
            return id;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            entries.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A layout tab: model, or a sheet with its paper space block and viewports.</summary>
    public sealed partial class Layout : DBObject
    {
        public string LayoutName { get; set; }
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public bool ModelType { get; set; }
        /// <summary>Paper width and height in millimetres.</summary>
        public Point2d PlotPaperSize { get; set; } = new Point2d(297, 210);
        public string CanonicalMediaName { get; set; } = "";

        /// <summary>The viewports of the sheet, the overall paper space viewport first.</summary>
        public ObjectIdCollection GetViewports()
        {
            ObjectIdCollection result = new ObjectIdCollection();
            if (BlockTableRecordId.Target is BlockTableRecord block)
                foreach (ObjectId id in block.entities)
                    if (!id.IsErased && id.Target is Viewport) result.Add(id);
            return result;
        }
    }

    /// <summary>The layout in front, of the working database.</summary>
    public sealed partial class LayoutManager
    {
        private static readonly LayoutManager Instance = new LayoutManager();

        public static LayoutManager Current => Instance;

        private static Database Working => HostApplicationServices.WorkingDatabase;

        public string CurrentLayout
        {
            get => (Working?.CurrentLayoutId.Target as Layout)?.LayoutName;
            set
            {
                // Only the two ids on the working database change. In AutoCAD, setting the current
                // layout also makes that tab active in the editor.
                Database database = Working;
                Layout layout = Find(database, value) ?? throw new AcException(ErrorStatus.InvalidInput, "no layout '" + value + "'");
                database.CurrentLayoutId = layout.ObjectId;
                database.CurrentSpaceId = layout.BlockTableRecordId;
            }
        }

        private static IEnumerable<Layout> Layouts(Database database) =>
            ((DBDictionary)database.LayoutDictionaryId.Target).entries.Values.Where(id => !id.IsErased).Select(id => (Layout)id.Target);

        internal static Layout Find(Database database, string name) =>
            database == null ? null : Layouts(database).FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase));
    }

    public abstract partial class HostApplicationServices
    {
        public static HostApplicationServices Current { get; set; }
        public static Database WorkingDatabase { get; set; }

        public abstract string releaseMarketVersion { get; }
        public abstract string Product { get; }
    }
}
