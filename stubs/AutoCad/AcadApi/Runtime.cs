// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime namespace (not the real AutoCAD API).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Runtime
{
    public partial interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    // AutoCAD's numeric values.
    public enum ErrorStatus
    {
        InvalidInput = 3,
        NullObjectId = 16,
        NotApplicable = 2,
        KeyNotFound = 22,
        WasErased = 80,
        InvalidIndex = 24,
        DuplicateRecordName = 95,
    }

    public partial class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>The runtime class of a managed wrapper type, following the managed hierarchy.</summary>
    public partial class RXClass
    {
        internal RXClass(string name, string dxfName, RXClass parent)
        {
            Name = name;
            DxfName = dxfName;
            MyParent = parent;
        }

        public string Name { get; }
        public string DxfName { get; }
        public RXClass MyParent { get; }

        public bool IsDerivedFrom(RXClass other)
        {
            for (RXClass type = this; type != null; type = type.MyParent)
                if (ReferenceEquals(type, other)) return true;
            return false;
        }
    }

    public abstract partial class RXObject : IDisposable
    {
        private static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();

        // AutoCAD's own class names where they differ from "AcDb" + the managed name, and the DXF names.
        private static readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]>
        {
            ["DBText"] = new[] { "AcDbText", "TEXT" }, ["MText"] = new[] { "AcDbMText", "MTEXT" },
            ["Line"] = new[] { "AcDbLine", "LINE" }, ["Polyline"] = new[] { "AcDbPolyline", "LWPOLYLINE" },
            ["Polyline2d"] = new[] { "AcDb2dPolyline", "POLYLINE" }, ["Polyline3d"] = new[] { "AcDb3dPolyline", "POLYLINE" },
            ["Vertex2d"] = new[] { "AcDb2dVertex", "VERTEX" }, ["PolylineVertex3d"] = new[] { "AcDb3dPolylineVertex", "VERTEX" },
            ["Arc"] = new[] { "AcDbArc", "ARC" }, ["Circle"] = new[] { "AcDbCircle", "CIRCLE" }, ["Ellipse"] = new[] { "AcDbEllipse", "ELLIPSE" },
            ["Spline"] = new[] { "AcDbSpline", "SPLINE" }, ["Xline"] = new[] { "AcDbXline", "XLINE" }, ["Ray"] = new[] { "AcDbRay", "RAY" },
            ["Leader"] = new[] { "AcDbLeader", "LEADER" }, ["MLeader"] = new[] { "AcDbMLeader", "MULTILEADER" },
            ["Hatch"] = new[] { "AcDbHatch", "HATCH" }, ["Region"] = new[] { "AcDbRegion", "REGION" }, ["Solid"] = new[] { "AcDbSolid", "SOLID" },
            ["Wipeout"] = new[] { "AcDbWipeout", "WIPEOUT" }, ["DBPoint"] = new[] { "AcDbPoint", "POINT" },
            ["BlockReference"] = new[] { "AcDbBlockReference", "INSERT" }, ["Table"] = new[] { "AcDbTable", "ACAD_TABLE" },
            ["AttributeReference"] = new[] { "AcDbAttribute", "ATTRIB" }, ["AttributeDefinition"] = new[] { "AcDbAttributeDefinition", "ATTDEF" },
            ["Dimension"] = new[] { "AcDbDimension", "DIMENSION" }, ["AlignedDimension"] = new[] { "AcDbAlignedDimension", "DIMENSION" },
            ["RotatedDimension"] = new[] { "AcDbRotatedDimension", "DIMENSION" }, ["RadialDimension"] = new[] { "AcDbRadialDimension", "DIMENSION" },
            ["DiametricDimension"] = new[] { "AcDbDiametricDimension", "DIMENSION" }, ["RadialDimensionLarge"] = new[] { "AcDbRadialDimensionLarge", "LARGE_RADIAL_DIMENSION" },
            ["Viewport"] = new[] { "AcDbViewport", "VIEWPORT" }, ["Layout"] = new[] { "AcDbLayout", "LAYOUT" },
            ["BlockTableRecord"] = new[] { "AcDbBlockTableRecord", "BLOCK_RECORD" }, ["LayerTableRecord"] = new[] { "AcDbLayerTableRecord", "LAYER" },
            ["LinetypeTableRecord"] = new[] { "AcDbLinetypeTableRecord", "LTYPE" }, ["TextStyleTableRecord"] = new[] { "AcDbTextStyleTableRecord", "STYLE" },
            ["DimStyleTableRecord"] = new[] { "AcDbDimStyleTableRecord", "DIMSTYLE" }, ["DBDictionary"] = new[] { "AcDbDictionary", "DICTIONARY" },
            ["DBObject"] = new[] { "AcDbObject", "" }, ["BlockTable"] = new[] { "AcDbBlockTable", "" }, ["LayerTable"] = new[] { "AcDbLayerTable", "" },
        };

        /// <summary>The runtime class of a managed type; types outside the API have none.</summary>
        public static RXClass GetClass(Type type)
        {
            if (type == null || !typeof(RXObject).IsAssignableFrom(type)) return null;
            lock (Classes)
            {
                if (Classes.TryGetValue(type, out RXClass known)) return known;
                RXClass parent = type == typeof(RXObject) ? null : GetClass(type.BaseType);
                string[] names = Names.TryGetValue(type.Name, out string[] found) ? found : new[] { "AcDb" + type.Name, "" };
                RXClass created = new RXClass(type == typeof(RXObject) ? "AcRxObject" : names[0], names[1], parent);
                Classes[type] = created;
                return created;
            }
        }

        public RXClass GetRXClass() => GetClass(GetType());

        /// <summary>
        /// Disposing does nothing in this stub, whereas AutoCAD's managed wrappers release the
        /// unmanaged object they hold.
        /// </summary>
        public virtual void Dispose() { }
    }

    public partial class DynamicLinker
    {
        /// <summary>
        /// This stub starts from a fixed value, where AutoCAD reports the language of the installed
        /// product.
        /// </summary>
        public int ProductLcid { get; set; } = 1033;
    }

    public static partial class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    /// <summary>Formats distances and angles as the drawing's decimal units show them.</summary>
    public static partial class Converter
    {
        /// <summary>
        /// This stub always gives decimal notation with up to four places, drops trailing zeros and
        /// uses the invariant culture, whatever the drawing's LUNITS and LUPREC, which AutoCAD's
        /// converter follows.
        /// </summary>
        public static string DistanceToString(double value) =>
            Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// This stub always gives whole degrees, while AutoCAD formats angles by the drawing's
        /// AUNITS and AUPREC.
        /// </summary>
        public static string AngleToString(double radians) =>
            Math.Round(radians * 180.0 / Math.PI, 0).ToString("0", CultureInfo.InvariantCulture);
    }
}
