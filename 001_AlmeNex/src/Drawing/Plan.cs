/*
 * Carries a drawing set as plain data: one step class per operation, with its arguments as
 * properties that the host turns into its own entities. DrawingSet.Parse checks the top-level
 * parameters and the optional expect guard, then hands each step, with its position, to
 * DrawingStepReader.Read. Properties have internal setters, so they are filled only inside this
 * assembly.
 */
using System;
using System.Collections.Generic;
using AlmeNex.Bridge;

namespace AlmeNex.Drawing {
    // The drawing-set domain: the carriers every drawing host shares — steps and their arguments
    // as plain data (no host value types); the host turns them into its own entities.

    /// <summary>One step of a drawing set, read from JSON; Index is the zero-based position.</summary>
    public abstract class DrawStep : Step {
        /// <summary>
        /// Adds the layer and view that every drawn step can name; a layer step derives from Step
        /// directly and has neither.
        /// </summary>
        protected DrawStep(int index, string op) : base(index, op) { }

        public string Layer { get; internal set; }
        public string View { get; internal set; }
    }

    public sealed class CreateLayerStep : Step {
        public CreateLayerStep(int index) : base(index, "createLayer") { }

        /// <summary>
        /// Defaults to "" so a step with no name still carries a string.
        /// </summary>
        public string Name { get; internal set; } = "";
        /// <summary>
        /// Null when the step gives no colour.
        /// </summary>
        public int? Color { get; internal set; }
        public string Linetype { get; internal set; }
    }

    public sealed class DrawLineStep : DrawStep {
        public DrawLineStep(int index) : base(index, "createLine") { }

        /// <summary>
        /// Starts as an empty list, never null.
        /// </summary>
        public List<Xy> Points { get; internal set; } = new List<Xy>();
        public bool Closed { get; internal set; }
    }

    public sealed class DrawRegionStep : DrawStep {
        public DrawRegionStep(int index) : base(index, "createRegion") { }

        public List<Xy> Outline { get; internal set; } = new List<Xy>();
        public string Type { get; internal set; }
        /// <summary>
        /// Scale, angle and spacing stay null when the step does not give them.
        /// </summary>
        public double? Scale { get; internal set; }
        public double? Angle { get; internal set; }
        public double? Spacing { get; internal set; }
    }

    public sealed class DrawTextStep : DrawStep {
        public DrawTextStep(int index) : base(index, "createText") { }

        public string Text { get; internal set; } = "";
        public Xy Point { get; internal set; }
        public double? Height { get; internal set; }
        public double? Rotation { get; internal set; }
        public string Type { get; internal set; }
    }

    public sealed class DrawDimensionStep : DrawStep {
        public DrawDimensionStep(int index) : base(index, "createDimension") { }

        public Xy Start { get; internal set; }
        public Xy End { get; internal set; }
        public double? Offset { get; internal set; }
        public double? Height { get; internal set; }
        public string Type { get; internal set; }
    }

    public sealed class InsertBlockStep : DrawStep {
        public InsertBlockStep(int index) : base(index, "createObject") { }

        public string Type { get; internal set; } = "";
        public Xy Point { get; internal set; }
        public double? Rotation { get; internal set; }
        /// <summary>
        /// Null when the step gives no scale factors.
        /// </summary>
        public double[] Scale { get; internal set; }
        /// <summary>
        /// Kept as ordered pairs rather than a dictionary, so the given order and repeated tags are
        /// preserved.
        /// </summary>
        public List<KeyValuePair<string, string>> Attributes { get; internal set; } = new List<KeyValuePair<string, string>>();
    }

    /// <summary>drawingSet parsed and validated; the host resolves types, layers and references.</summary>
    public sealed class DrawingSet {
        public string Summary { get; private set; } = "";
        public bool DryRun { get; private set; }
        public bool TolerateMissing { get; private set; }
        public string ExpectedDocument { get; private set; }
        /// <summary>null: deletes unchecked; empty: none allowed; otherwise exactly these handles.</summary>
        public HashSet<string> AllowedDeletions { get; private set; }
        public List<Step> Steps { get; private set; } = new List<Step>();

        public static DrawingSet Parse(JsonObject parameters) {
            var args = new Args(parameters, "params");
            // Flags compare against true, so an absent flag counts as false.
            var set = new DrawingSet { Summary = args.Text("summary", 500, required: true), DryRun = args.Flag("dryRun") == true, TolerateMissing = args.Flag("tolerateMissing") == true };
            List<object> steps = args.List("steps", 1, 50, true);
            JsonObject expect = args.Object("expect", 0, false);
            // Called only after every accepted top-level key has been read.
            args.RejectOthers();
            if (expect != null) {
                var guard = new Args(expect, "params.expect");
                set.ExpectedDocument = guard.Text("document", 200, required: true);
                List<string> deletes = guard.Strings("deletes", 100000, null, false);
                // Handles compare ordinally, so case matters; a given but empty list stays
                // distinct from an absent one.
                if (deletes != null) set.AllowedDeletions = new HashSet<string>(deletes, StringComparer.Ordinal);
                guard.RejectOthers();
            }
            // Steps are read only after the top-level checks, each with its zero-based position as
            // its index.
            for (int index = 0; index < steps.Count; index++) set.Steps.Add(DrawingStepReader.Read(steps[index], index));
            return set;
        }
    }
}
