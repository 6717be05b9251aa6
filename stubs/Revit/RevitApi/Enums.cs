// Stand-in for Revit's API enumerations (not the real RevitAPI): only the members the add-in and
// the stand-in use, with Revit's own numeric values.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's own BuiltInCategory has many more members, so a category value from Revit that is
    /// not listed here still casts to this type but prints as its number in this stub, where
    /// Revit's enum would give its name, and Enum.IsDefined returns false for it.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_SketchLines = -2000045,
        OST_Lines = -2000051,
        OST_RoomSeparationLines = -2000066,
        OST_Furniture = -2000080,
        OST_Columns = -2000100,
        OST_Stairs = -2000120,
        OST_StairsRailing = -2000126,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_FilledRegion = -2000190,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_Dimensions = -2000260,
        OST_SpotElevations = -2000263,
        OST_SpotCoordinates = -2000264,
        OST_SpotSlopes = -2000265,
        OST_Views = -2000279,
        OST_TextNotes = -2000300,
        OST_Materials = -2000700,
        OST_RoofOpening = -2000897,
        OST_FloorOpening = -2000898,
        OST_CeilingOpening = -2000899,
        OST_StairsRuns = -2000919,
        OST_ColumnOpening = -2000994,
        OST_StructuralFramingOpening = -2000995,
        OST_ShaftOpening = -2000996,
        OST_SWallRectOpening = -2000997,
        OST_ArcWallRectOpening = -2000999,
        OST_Casework = -2001000,
        OST_ElectricalEquipment = -2001040,
        OST_FoodServiceEquipment = -2001043,
        OST_MedicalEquipment = -2001046,
        OST_FireProtection = -2001049,
        OST_Signage = -2001058,
        OST_ElectricalFixtures = -2001060,
        OST_FurnitureSystems = -2001100,
        OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_Parking = -2001180,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_SpecialityEquipment = -2001350,
        OST_Planting = -2001360,
        OST_Entourage = -2001370,
        OST_DetailComponents = -2002000,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = -1004005,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        WALL_HEIGHT_TYPE = -1001103,
        WALL_USER_HEIGHT_PARAM = -1001105,
        WALL_BASE_CONSTRAINT = -1001107,
        WALL_BASE_OFFSET = -1001108,
        WALL_TOP_OFFSET = -1001109,
        WALL_ATTR_WIDTH_PARAM = -1001000,
        FLOOR_ATTR_THICKNESS_PARAM = -1001900,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001951,
        ROOF_ATTR_THICKNESS_PARAM = -1001601,
        CEILING_HEIGHTABOVELEVEL_PARAM = -1002300,
        HOST_AREA_COMPUTED = -1012805,
        HOST_VOLUME_COMPUTED = -1012806,
        LEVEL_PARAM = -1001952,
        SCHEDULE_LEVEL_PARAM = -1002062,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001383,
        INSTANCE_SILL_HEIGHT_PARAM = -1001361,
        FAMILY_LEVEL_PARAM = -1001352,
        FAMILY_BASE_LEVEL_PARAM = -1001350,
        FAMILY_TOP_LEVEL_PARAM = -1001351,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001358,
        FAMILY_WIDTH_PARAM = -1001301,
        FAMILY_HEIGHT_PARAM = -1001300,
        GENERIC_WIDTH = -1001301,
        GENERIC_HEIGHT = -1001300,
        CASEWORK_WIDTH = -1001301,
        CASEWORK_HEIGHT = -1001300,
        STRUCTURAL_BEAM_END0_ELEVATION = -1001571,
        STRUCTURAL_BEAM_END1_ELEVATION = -1001572,
        STAIRS_BASE_LEVEL_PARAM = -1007200,
        STAIRS_TOP_LEVEL_PARAM = -1007201,
        STAIRS_STAIRS_HEIGHT = -1151105,
        ROOM_NAME = -1006900,
        ROOM_NUMBER = -1006901,
        ROOM_AREA = -1006902,
        ROOM_PERIMETER = -1006917,
        ROOM_DEPARTMENT = -1006907,
        ROOM_OCCUPANCY = -1006909,
        ROOM_HEIGHT = -1006920,
        ROOM_VOLUME = -1006921,
        VIEWER_CROP_REGION = -1005090,
        VIEWER_CROP_REGION_VISIBLE = -1005091,
        ELEM_TYPE_PARAM = -1002050,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 4, AnalyticalModel = 5 }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115,
        AreaPlan = 116, Section = 117, Detail = 118, ColumnSchedule = 122, PanelSchedule = 123, Walkthrough = 124,
        Internal = 214,
    }

    public enum ViewFamily { Invalid = 101, ThreeDimensional = 102, Drafting = 108, FloorPlan = 109, CeilingPlan = 111 }

    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public enum ElementTypeGroup
    {
        WallType = 2, RoofType = 3, FloorType = 4, CeilingType = 6, GridType = 8, LevelType = 9,
        LinearDimensionType = 10, TextNoteType = 12, StairsRailingType = 30,
        FilledRegionType = 35, ViewType3D = 62, ViewTypeDrafting = 69, ViewTypeFloorPlan = 71,
        ViewTypeCeilingPlan = 72, StairsType = 127,
    }

    public enum FamilyPlacementType
    {
        OneLevelBased = 0, OneLevelBasedHosted = 1, TwoLevelsBased = 2, ViewBased = 3, WorkPlaneBased = 4,
        CurveBased = 5, CurveBasedDetail = 6, CurveDrivenStructural = 7, Adaptive = 8, Invalid = 9,
    }

    public enum MaterialFunctionAssignment
    {
        None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100,
        StructuralDeck = 200,
    }

    public enum TemporaryViewMode
    {
        RevealHiddenElements = 1, TemporaryHideIsolate = 2, WorksharingDisplay = 3, TemporaryViewProperties = 4,
        RevealConstraints = 7,
    }

    public enum TransactionStatus
    {
        Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6,
    }

    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

    public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, ProceedWithRollBack = 2, WaitForUserInput = 3 }

    public enum DisplayUnit { IMPERIAL = 0, METRIC = 1 }

    public enum UnitSystem { Imperial = 0, Metric = 1 }

    public enum ZoomFitType { FitToPage = 0, Zoom = 1 }

    public enum FitDirectionType { Horizontal = 0, Vertical = 1 }

    public enum ImageFileType { BMP = 0, JPEGLossless = 1, JPEGMedium = 2, JPEGSmallest = 3, PNG = 4, TARGA = 5, TIFF = 6 }

    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }

    public enum ExportRange { CurrentView = 0, VisibleRegionOfCurrentView = 1, SetOfViews = 2 }

    public enum CheckoutStatus { OwnedByCurrentUser = 0, OwnedByOtherUser = 1, NotOwned = 2 }

    public enum ModelUpdatesStatus
    {
        CurrentWithCentral = 0, NotYetInCentral = 1, DeletedInCentral = 2, UpdatedInCentral = 3,
    }

    public enum LanguageType
    {
        Unknown = -1, English_USA = 0, German = 1, Spanish = 2, French = 3, Italian = 4, Dutch = 5,
        Chinese_Simplified = 6, Chinese_Traditional = 7, Japanese = 8, Korean = 9, Russian = 10, Czech = 11,
        Polish = 12, Hungarian = 13, Brazilian_Portuguese = 14, English_GB = 15,
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}

namespace Autodesk.Revit.DB.Architecture
{
    public enum StairsRunJustification { Left = 0, Center = 1, Right = 2, LeftExterior = 3, RightExterior = 4 }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }
}
