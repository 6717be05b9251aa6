/*
 * Defines the typed steps that StepReader fills, one class per kind of instruction. Ops that
 * differ only in name share a class: floors and ceilings, doors and windows, move and copy. The
 * base Step keeps the position and op name, and exposes Elements and ChangesNamedElements, which
 * report the existing identifiers a step names and whether it alters them. Create steps other than
 * doors and windows name no existing elements. Setters are internal, so values can be assigned
 * only from within the same assembly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlmeNex.Bridge
{
    /// <summary>One instruction: what it does and no more; identifiers are resolved while running it.</summary>
    public abstract class Step
    {
        protected Step(int index, string op)
        {
            Index = index;
            Op = op;
        }

        public int Index { get; }
        public string Op { get; }

        /// <summary>
        /// Gives the same "step N" text that StepReader and BridgeException.ForStep put in front of
        /// messages.
        /// </summary>
        public string Where
        {
            get { return "step " + Index.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>The identifiers this instruction names.</summary>
        public virtual IEnumerable<string> Elements
        {
            // Array.Empty returns a shared empty array, so the default allocates nothing per call.
            get { return Array.Empty<string>(); }
        }

        /// <summary>Whether this instruction changes the elements it names.</summary>
        public virtual bool ChangesNamedElements
        {
            // False by default, matching the default of naming no elements.
            get { return false; }
        }
    }

    /// <summary>Walls on one level.</summary>
    public sealed class CreateWallStep : Step
    {
        public CreateWallStep(int index) : base(index, "createWall") { }

        public Xy Start { get; internal set; }
        public Xy End { get; internal set; }
        public string Level { get; internal set; } = "";
        /// <summary>
        /// StepReader fills exactly one of Height and TopLevel.
        /// </summary>
        public double? Height { get; internal set; }
        public string TopLevel { get; internal set; }
        public string Type { get; internal set; }
        /// <summary>
        /// BaseOffset is 0 when omitted, unlike the nullable offsets of other steps.
        /// </summary>
        public double BaseOffset { get; internal set; }
        public bool Flip { get; internal set; }
        public bool Structural { get; internal set; }
    }

    public sealed class CreateSlabStep : Step
    {
        public CreateSlabStep(int index, string op) : base(index, op) { }

        public List<Xy> Outline { get; internal set; } = new List<Xy>();
        public string Level { get; internal set; } = "";
        public string Type { get; internal set; }
        /// <summary>
        /// A null Offset means none was given; it is not replaced with 0 here.
        /// </summary>
        public double? Offset { get; internal set; }
    }

    public sealed class CreateRoofStep : Step
    {
        public CreateRoofStep(int index) : base(index, "createRoof") { }

        public List<Xy> Outline { get; internal set; } = new List<Xy>();
        public string Level { get; internal set; } = "";
        public string Type { get; internal set; }
        public double? Slope { get; internal set; }
        public double? Overhang { get; internal set; }
    }

    /// <summary>A room, given by a point inside it or by an outline.</summary>
    public sealed class CreateRoomStep : Step
    {
        public CreateRoomStep(int index) : base(index, "createRoom") { }

        public string Level { get; internal set; } = "";
        /// <summary>
        /// Point and Outline are both optional on the class, but StepReader refuses a room that has
        /// neither.
        /// </summary>
        public Xy? Point { get; internal set; }
        public List<Xy> Outline { get; internal set; }
        public string Name { get; internal set; }
        public string Number { get; internal set; }
    }

    /// <summary>Doors or windows in a wall.</summary>
    public sealed class CreateInsertStep : Step
    {
        public CreateInsertStep(int index, string op) : base(index, op) { }

        public string Wall { get; internal set; } = "";
        public double? At { get; internal set; }
        public Xy? Point { get; internal set; }
        public string Type { get; internal set; }
        /// <summary>
        /// Sill stays null for doors, because StepReader reads it only for createWindow.
        /// </summary>
        public double? Sill { get; internal set; }
        public bool Flip { get; internal set; }

        public override IEnumerable<string> Elements
        {
            // The host wall is the only existing element this step names, and it is reported as
            // changed.
            get { return new[] { Wall }; }
        }

        public override bool ChangesNamedElements
        {
            get { return true; }
        }
    }

    /// <summary>A structural column.</summary>
    public sealed class CreateColumnStep : Step
    {
        public CreateColumnStep(int index) : base(index, "createColumn") { }

        public Xy Point { get; internal set; }
        public string Level { get; internal set; } = "";
        public string Type { get; internal set; }
        /// <summary>
        /// Unlike walls and stairs, a column may leave both Height and TopLevel null.
        /// </summary>
        public double? Height { get; internal set; }
        public string TopLevel { get; internal set; }
        public double? Rotation { get; internal set; }
    }

    public sealed class CreateBeamStep : Step
    {
        public CreateBeamStep(int index) : base(index, "createBeam") { }

        public Xy Start { get; internal set; }
        public Xy End { get; internal set; }
        public string Level { get; internal set; } = "";
        public string Type { get; internal set; }
        public double? Offset { get; internal set; }
    }

    /// <summary>A stair run from start to end.</summary>
    public sealed class CreateStairStep : Step
    {
        public CreateStairStep(int index) : base(index, "createStair") { }

        public Xy Start { get; internal set; }
        public Xy End { get; internal set; }
        public string Level { get; internal set; } = "";
        public string TopLevel { get; internal set; }
        public double? Height { get; internal set; }
        public double? Width { get; internal set; }
        public string Type { get; internal set; }
    }

    /// <summary>A piece of equipment or furniture placed at a point.</summary>
    public sealed class CreateObjectStep : Step
    {
        public CreateObjectStep(int index) : base(index, "createObject") { }

        public Xy Point { get; internal set; }
        public string Level { get; internal set; } = "";
        public string Type { get; internal set; } = "";
        public double? Rotation { get; internal set; }
    }

    public sealed class CreateLevelStep : Step
    {
        public CreateLevelStep(int index) : base(index, "createLevel") { }

        public string Name { get; internal set; } = "";
        /// <summary>
        /// Not nullable, because StepReader requires an elevation.
        /// </summary>
        public double Elevation { get; internal set; }
    }

    /// <summary>A model curve. `closed` connects the last point to the first.</summary>
    public sealed class CreateLineStep : Step
    {
        public CreateLineStep(int index) : base(index, "createLine") { }

        /// <summary>
        /// Holds at least two points with no neighbouring repeats, and at least three when Closed
        /// is set.
        /// </summary>
        public List<Xy> Points { get; internal set; } = new List<Xy>();
        public bool Closed { get; internal set; }
        public string View { get; internal set; }
    }

    public sealed class CreateRegionStep : Step
    {
        public CreateRegionStep(int index) : base(index, "createRegion") { }

        public List<Xy> Outline { get; internal set; } = new List<Xy>();
        public string View { get; internal set; }
        public string Type { get; internal set; }
    }

    public sealed class CreateTextStep : Step
    {
        public CreateTextStep(int index) : base(index, "createText") { }

        public Xy Point { get; internal set; }
        public string Text { get; internal set; } = "";
        public string View { get; internal set; }
        public string Type { get; internal set; }
    }

    /// <summary>A linear dimension between two points.</summary>
    public sealed class CreateDimensionStep : Step
    {
        public CreateDimensionStep(int index) : base(index, "createDimension") { }

        public Xy Start { get; internal set; }
        public Xy End { get; internal set; }
        public double? Offset { get; internal set; }
        public string View { get; internal set; }
    }

    public sealed class SetParametersStep : Step
    {
        public SetParametersStep(int index) : base(index, "setParameters") { }

        public string Id { get; internal set; } = "";
        /// <summary>
        /// StepReader lets through only scalar or null values with names of 1 to 200 characters.
        /// </summary>
        public JsonObject Values { get; internal set; } = new JsonObject();

        public override IEnumerable<string> Elements
        {
            get { return new[] { Id }; }
        }

        public override bool ChangesNamedElements
        {
            get { return true; }
        }
    }

    /// <summary>Changes the type of elements that have a family type (walls, doors, …).</summary>
    public sealed class SetTypeStep : Step
    {
        public SetTypeStep(int index) : base(index, "setType") { }

        /// <summary>
        /// Elements returns this same list, so its order and any repeats carry through.
        /// </summary>
        public List<string> Ids { get; internal set; } = new List<string>();
        public string Type { get; internal set; } = "";

        public override IEnumerable<string> Elements
        {
            get { return Ids; }
        }

        public override bool ChangesNamedElements
        {
            get { return true; }
        }
    }

    /// <summary>Moves or copies.</summary>
    public sealed class MoveStep : Step
    {
        public MoveStep(int index, string op) : base(index, op) { }

        public List<string> Ids { get; internal set; } = new List<string>();
        /// <summary>
        /// The two-element zero array is the value until StepReader sets By from the request.
        /// </summary>
        public double[] By { get; internal set; } = new double[2];

        public override IEnumerable<string> Elements
        {
            get { return Ids; }
        }

        public override bool ChangesNamedElements
        {
            // A copy leaves its sources unaltered, so only move reports the named elements as
            // changed. Both still list them in Elements.
            get { return Op == "move"; }
        }
    }

    public sealed class RotateStep : Step
    {
        public RotateStep(int index) : base(index, "rotate") { }

        public List<string> Ids { get; internal set; } = new List<string>();
        public Xy Center { get; internal set; }
        /// <summary>
        /// Read within -360 to 360 by StepReader.
        /// </summary>
        public double Angle { get; internal set; }

        public override IEnumerable<string> Elements
        {
            get { return Ids; }
        }

        public override bool ChangesNamedElements
        {
            get { return true; }
        }
    }

    public sealed class DeleteStep : Step
    {
        public DeleteStep(int index) : base(index, "delete") { }

        /// <summary>
        /// As with rotate and setType, these ids are reported both as named and as changed.
        /// </summary>
        public List<string> Ids { get; internal set; } = new List<string>();

        public override IEnumerable<string> Elements
        {
            get { return Ids; }
        }

        public override bool ChangesNamedElements
        {
            get { return true; }
        }
    }
}
