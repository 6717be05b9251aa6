// Stand-in for Revit's element model (not the real RevitAPI): ids, categories, parameters and the
// Element base, over a plain per-element state that the document's transactions can undo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(int id) { Value = id; }
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (int)category; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other.Value);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public partial class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> Known = new Dictionary<BuiltInCategory, Category>();

        private Category(BuiltInCategory builtIn, CategoryType type)
        {
            Id = new ElementId(builtIn);
            BuiltInCategory = builtIn;
            CategoryType = type;
            // The display name is the built-in name without its prefix, words apart.
            Name = string.Concat(builtIn.ToString().Substring(4).Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
        }

        public ElementId Id { get; }
        public string Name { get; }
        public Category Parent => null;
        public CategoryType CategoryType { get; }
        public BuiltInCategory BuiltInCategory { get; }

        internal static Category Of(BuiltInCategory builtIn)
        {
            lock (Known)
            {
                if (!Known.TryGetValue(builtIn, out var category))
                    Known[builtIn] = category = new Category(builtIn, TypeOf(builtIn));
                return category;
            }
        }

        private static CategoryType TypeOf(BuiltInCategory builtIn)
        {
            switch (builtIn)
            {
                case BuiltInCategory.OST_TextNotes: case BuiltInCategory.OST_Dimensions: case BuiltInCategory.OST_SpotElevations:
                case BuiltInCategory.OST_SpotCoordinates: case BuiltInCategory.OST_SpotSlopes: case BuiltInCategory.OST_Levels:
                case BuiltInCategory.OST_Grids: case BuiltInCategory.OST_DetailComponents: case BuiltInCategory.OST_FilledRegion:
                    return CategoryType.Annotation;
                case BuiltInCategory.OST_Views: case BuiltInCategory.OST_Materials: case BuiltInCategory.OST_SketchLines:
                    return CategoryType.Internal;
                default:
                    return CategoryType.Model;
            }
        }
    }

    public abstract partial class Definition
    {
        public string Name { get; internal set; }
        public abstract ForgeTypeId GetDataType();
    }

    public partial class InternalDefinition : Definition
    {
        private readonly ForgeTypeId spec;
        internal InternalDefinition(string name, BuiltInParameter builtIn, ForgeTypeId spec)
        {
            Name = name;
            BuiltInParameter = builtIn;
            this.spec = spec ?? new ForgeTypeId();
        }
        public BuiltInParameter BuiltInParameter { get; }
        public override ForgeTypeId GetDataType() => spec;
    }

    /// <summary>What a parameter is, shared by every element of a class; its value lives in the element.</summary>
    internal sealed partial class ParameterSpec
    {
        internal ParameterSpec(BuiltInParameter builtIn, string name, StorageType storage, ForgeTypeId spec,
            Func<Element, object> read = null, Func<Element, object, bool> write = null, Func<Element, bool> readOnly = null)
        {
            Definition = new InternalDefinition(name, builtIn, spec);
            Storage = storage;
            Read = read;
            Write = write;
            ReadOnly = readOnly ?? (read != null && write == null ? (_ => true) : (_ => false));
        }

        internal InternalDefinition Definition { get; }
        internal StorageType Storage { get; }
        internal Func<Element, object> Read { get; }
        internal Func<Element, object, bool> Write { get; }
        internal Func<Element, bool> ReadOnly { get; }
        internal string Key => "p:" + Definition.Name;

        // Shorthands for the common kinds.
        internal static ParameterSpec Length(BuiltInParameter b, string name, Func<Element, object> read = null, Func<Element, object, bool> write = null, Func<Element, bool> readOnly = null)
            => new ParameterSpec(b, name, StorageType.Double, SpecTypeId.Length, read, write, readOnly);
        internal static ParameterSpec Text(BuiltInParameter b, string name, Func<Element, object> read = null, Func<Element, object, bool> write = null)
            => new ParameterSpec(b, name, StorageType.String, SpecTypeId.String.Text, read, write);
        internal static ParameterSpec Id(BuiltInParameter b, string name, Func<Element, object> read = null, Func<Element, object, bool> write = null, Func<Element, bool> readOnly = null)
            => new ParameterSpec(b, name, StorageType.ElementId, null, read, write, readOnly);
    }

    public partial class Parameter
    {
        private readonly Element owner;
        private readonly ParameterSpec spec;

        internal Parameter(Element owner, ParameterSpec spec)
        {
            this.owner = owner;
            this.spec = spec;
        }

        public Definition Definition => spec.Definition;
        public StorageType StorageType => spec.Storage;
        public bool IsReadOnly => spec.ReadOnly(owner);
        public bool IsShared => false;
        public Guid GUID => throw new Exceptions.InvalidOperationException("The parameter is not a shared parameter.");

        private object Raw => spec.Read != null ? spec.Read(owner) : owner.Get(spec.Key);
        public bool HasValue => Raw != null;
        public double AsDouble() => Raw is double d ? d : 0;
        public int AsInteger() => Raw is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? Raw as string : null;
        public ElementId AsElementId() => Raw as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as the project's units print it.</summary>
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    if (!HasValue) return null;
                    var data = spec.Definition.GetDataType();
                    if (!UnitUtils.IsMeasurableSpec(data)) return AsDouble().ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                    var unit = owner.Document.GetUnits().GetFormatOptions(data).GetUnitTypeId();
                    // This stub uses fixed decimals: none for millimeters and two otherwise. Revit
                    // instead rounds to the accuracy and symbols set in the project's format
                    // options.
                    return UnitUtils.ConvertFromInternalUnits(AsDouble(), unit).ToString(unit == UnitTypeId.Millimeters ? "0" : "0.00",
                        System.Globalization.CultureInfo.CurrentCulture);
                case StorageType.Integer:
                    return spec.Definition.GetDataType() == SpecTypeId.Boolean.YesNo ? (AsInteger() != 0 ? "Yes" : "No") : AsInteger().ToString();
                case StorageType.ElementId:
                    var target = owner.Document.GetElement(AsElementId());
                    return target?.Name ?? "None";
                default:
                    return AsString();
            }
        }

        public bool Set(double value) => StorageType == StorageType.Double && Store(value);
        public bool Set(int value) => StorageType == StorageType.Integer && Store(value);
        public bool Set(string value) => StorageType == StorageType.String && Store(value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Store(value);

        private bool Store(object value)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            if (spec.Write != null) return spec.Write(owner, value);
            owner.Put(spec.Key, value);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> parameters;
        internal ParameterSet(IEnumerable<Parameter> parameters) { this.parameters = parameters.ToList(); }
        public IEnumerator<Parameter> GetEnumerator() => parameters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Location { }

    public partial class LocationPoint : Location
    {
        private readonly Element owner;
        internal LocationPoint(Element owner) { this.owner = owner; }
        public XYZ Point
        {
            get => (XYZ)owner.Get("Point");
            set => owner.Put("Point", value);
        }
        public double Rotation => owner.Get("Rotation") is double r ? r : 0;
    }

    public partial class LocationCurve : Location
    {
        private readonly Element owner;
        internal LocationCurve(Element owner) { this.owner = owner; }
        public Curve Curve
        {
            get => (Curve)owner.Get("Curve");
            set => owner.Put("Curve", value);
        }
    }

    public abstract partial class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            this.categories = new HashSet<long>(categories.Select(c => (long)(int)c));
        }
        internal override bool Passes(Element element) => element.Category != null && categories.Contains(element.Category.Id.Value);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId category;
        public ElementCategoryFilter(BuiltInCategory category) { this.category = new ElementId(category); }
        internal override bool Passes(Element element) => element.Category != null && element.Category.Id == category;
    }

    public partial class Element
    {
        private readonly Dictionary<string, object> state = new Dictionary<string, object>();
        private List<Parameter> parameters;

        internal Element(Document document, BuiltInCategory? category)
        {
            Document = document;
            Category = category.HasValue ? Category.Of(category.Value) : null;
        }

        public Document Document { get; private set; }
        public ElementId Id { get; private set; } = ElementId.InvalidElementId;
        public string UniqueId { get; private set; }
        public Category Category { get; }
        public bool IsValidObject => Document.Holds(this);

        public virtual string Name
        {
            get => Get("Name") as string ?? Document.GetElement(GetTypeId())?.Name ?? "";
            set => Put("Name", value);
        }

        public virtual ElementId LevelId => Get("LevelId") as ElementId ?? ElementId.InvalidElementId;
        public ElementId OwnerViewId => Get("OwnerViewId") as ElementId ?? ElementId.InvalidElementId;
        public virtual Location Location => null;
        public ElementId GetTypeId() => Get("TypeId") as ElementId ?? ElementId.InvalidElementId;

        // --- state, undone by the document's transactions --------------------

        internal object Get(string key) => state.TryGetValue(key, out var value) ? value : null;

        internal void Put(string key, object value)
        {
            bool had = state.TryGetValue(key, out var old);
            if (Id != ElementId.InvalidElementId)
            {
                Document.Modifying();
                Document.Log(() => { if (had) state[key] = old; else state.Remove(key); });
            }
            state[key] = value;
        }

        /// <summary>Assigns the element its ids when the document takes it.</summary>
        internal void Register(Document document, ElementId id)
        {
            Document = document;
            Id = id;
            UniqueId = Guid.NewGuid().ToString() + "-" + id.Value.ToString("x8");
        }

        // --- parameters -----------------------------------------------------

        /// <summary>The parameters of the class; each class adds its own to its base's.</summary>
        internal virtual IEnumerable<ParameterSpec> Specs() => Enumerable.Empty<ParameterSpec>();

        private List<Parameter> All => parameters ??= Specs().Select(s => new Parameter(this, s)).ToList();

        public ParameterSet Parameters => new ParameterSet(All);
        public Parameter get_Parameter(BuiltInParameter parameterId) => All.FirstOrDefault(p => ((InternalDefinition)p.Definition).BuiltInParameter == parameterId);
        public IList<Parameter> GetParameters(string name) => All.Where(p => p.Definition.Name == name).ToList();

        internal static readonly ParameterSpec Mark = ParameterSpec.Text(BuiltInParameter.ALL_MODEL_MARK, "Mark");
        internal static readonly ParameterSpec Comments = ParameterSpec.Text(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments");

        // --- geometry and relations -----------------------------------------

        public BoundingBoxXYZ get_BoundingBox(View view) => Box();
        /// <summary>
        /// get_BoundingBox ignores its view argument in this stub and always gives this box. In
        /// Revit, a non-null view can give a box for that view.
        /// </summary>
        internal virtual BoundingBoxXYZ Box() => null;

        /// <summary>Moves or turns what the element stands on; elements without a place refuse.</summary>
        internal virtual void Transform(Transform transform, double angle)
        {
            throw new Exceptions.ArgumentException("The element cannot be moved.");
        }

        /// <summary>The element that this one depends on, whose deletion takes it along.</summary>
        internal virtual bool DependsOn(Element other)
            => other.Id == OwnerViewId || other.Id == LevelId || other.Id == (Get("HostId") as ElementId);

        public ICollection<ElementId> GetDependentElements(ElementFilter filter)
            => Document.Dependents(this).Where(e => filter == null || filter.Passes(e)).Select(e => e.Id).ToList();

        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();
        public virtual double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => 0;
        public virtual double GetMaterialVolume(ElementId materialId) => 0;

        /// <summary>Types of the same class and category.</summary>
        public ICollection<ElementId> GetValidTypes()
        {
            var current = Document.GetElement(GetTypeId());
            if (current == null) return new List<ElementId>();
            return new FilteredElementCollector(Document).WhereElementIsElementType()
                .Where(t => t.GetType() == current.GetType() && t.Category?.Id == current.Category?.Id && Accepts((ElementType)t))
                .Select(t => t.Id).ToList();
        }

        internal virtual bool Accepts(ElementType type) => true;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            if (!GetValidTypes().Contains(typeId)) throw new Exceptions.ArgumentException("typeId is not a valid type for the element.");
            Put("TypeId", typeId);
            return ElementId.InvalidElementId;
        }

        /// <summary>A copy under a new id, with the same state and its own parameters.</summary>
        internal Element CopyState()
        {
            var copy = (Element)MemberwiseClone();
            typeof(Element).GetField(nameof(state), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(copy, new Dictionary<string, object>(state));
            copy.parameters = null;
            copy.Id = ElementId.InvalidElementId;
            return copy;
        }

        public override string ToString() => GetType().Name + " " + Id;
    }
}
