/*
 * Reads the params of a change set into a typed, ordered list of steps, checking every field
 * before returning so that a faulty request is refused as a whole. ChangeSet.Parse reads the
 * top-level options and the optional expect block. It then passes each raw step with its
 * zero-based position to StepReader.Read, which picks the step class by op, fills it through an
 * Args reader and applies cross-field rules. Each Args reader is closed with RejectOthers only
 * after all its known keys have been read. Errors carry a prefix such as "step 4" or
 * "params.expect" to point at the entry at fault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlmeNex.Bridge
{
    /// <summary>
    /// A change set: an ordered list of instructions. It is checked completely before
    /// anything is done and, if anything is rejected, nothing is done.
    /// </summary>
    public sealed class ChangeSet
    {
        public string Summary { get; private set; } = "";
        public List<Step> Steps { get; private set; } = new List<Step>();
        /// <summary>The document the change set is meant for.</summary>
        public string ExpectedDocument { get; private set; }
        public bool DryRun { get; private set; }
        /// <summary>Skip steps that reference a missing element.</summary>
        public bool TolerateMissing { get; private set; }
        /// <summary>Elements whose deletion is expected by the change set.</summary>
        public HashSet<string> AllowedDeletions { get; private set; }

        /// <summary>
        /// All top-level keys are read before RejectOthers is called on this reader. The expect
        /// block gets its own reader with the path params.expect, so its errors name the nested
        /// key.
        /// </summary>
        public static ChangeSet Parse(JsonObject parameters)
        {
            var a = new Args(parameters, "params");
            var changeSet = new ChangeSet
            {
                Summary = a.Text("summary", 500, required: true),
                DryRun = a.Flag("dryRun") ?? false,
                TolerateMissing = a.Flag("tolerateMissing") ?? false,
            };
            List<object> steps = a.List("steps", 1, 50, required: true);
            JsonObject expect = a.Object("expect", 0, false);
            a.RejectOthers();
            // expect is optional. When it is present, its document is required, while deletes may
            // be left out. A missing list leaves AllowedDeletions null, which is not the same as
            // an empty set.
            if (expect != null)
            {
                var e = new Args(expect, "params.expect");
                changeSet.ExpectedDocument = e.Text("document", 200, required: true);
                List<string> deleted = e.Strings("deletes", 100000, null, false);
                if (deleted != null)
                {
                    // The comparison is ordinal, so element identifiers must match exactly, case
                    // included.
                    changeSet.AllowedDeletions = new HashSet<string>(deleted, StringComparer.Ordinal);
                }
                e.RejectOthers();
            }
            // Steps keep the order of the request, and each gets its zero-based position, so the
            // first entry is reported as step 0.
            for (int i = 0; i < steps.Count; i++)
            {
                changeSet.Steps.Add(StepReader.Read(steps[i], i));
            }
            return changeSet;
        }
    }

    /// <summary>One instruction, read so that nothing is left out.</summary>
    public static class StepReader
    {
        /// <summary>Far enough to reach any plan; lengths beyond this are treated as mistakes.</summary>
        private const double Far = 100000;

        /// <summary>Instructions that create new elements.</summary>
        public static bool Creates(string op)
        {
            // True for every op starting with "create" and for copy. Move, rotate, setType,
            // setParameters and delete give false.
            return op.StartsWith("create", StringComparison.Ordinal) || op == "copy";
        }

        /// <summary>
        /// Read refuses any op not in this list before reaching the switch. Adding a step kind
        /// therefore needs both an entry here and a case below.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            "createWall", "createFloor", "createCeiling", "createRoof", "createRoom", "createDoor", "createWindow",
            "createColumn", "createBeam", "createStair", "createObject", "createLevel", "createLine", "createRegion",
            "createText", "createDimension",
            "setParameters", "setType", "move", "rotate", "copy", "delete",
        };

        /// <summary>
        /// Builds one typed step from one raw JSON entry. The index is stored on the step and used
        /// in the "step N" prefix of every error raised here.
        /// </summary>
        public static Step Read(object raw, int index)
        {
            string where = "step " + index.ToString(CultureInfo.InvariantCulture);
            var node = raw as JsonObject;
            // A null entry fails this test too, so null, arrays and scalars all get the same
            // message.
            if (!(raw is JsonObject))
            {
                throw BridgeException.Invalid(where + ": must be an object {\"op\": …}");
            }
            string op = node["op"] as string;
            // A missing op and an op that is not a string both end here.
            if (op == null)
            {
                throw BridgeException.Invalid(where + ": op must be a string");
            }
            if (!All.Contains(op))
            {
                // An unknown name is cut to 60 characters before it is echoed back.
                throw new BridgeException("UNKNOWN_COMMAND", where + ": unknown step '" + (op.Length > 60 ? op.Substring(0, 60) : op) + "'");
            }

            var a = new Args(node, where);
            a.Has("op");
            Step result;
            switch (op)
            {
                case "createWall":
                {
                    var step = new CreateWallStep(index)
                    {
                        Start = a.Point2("start", required: true).Value,
                        End = a.Point2("end", required: true).Value,
                        Level = a.Text("level", 200, required: true),
                        Height = a.Number("height", 0.01, 1000),
                        TopLevel = a.Text("topLevel", 200),
                        Type = a.Text("type", 200),
                        BaseOffset = a.Number("baseOffset", -Far, Far) ?? 0,
                        Flip = a.Flag("flip") ?? false,
                        Structural = a.Flag("structural") ?? false,
                    };
                    // The equality test passes only when exactly one of height and topLevel is
                    // present. Giving both, or neither, is refused.
                    if ((step.Height == null) == (step.TopLevel == null))
                    {
                        throw BridgeException.Invalid(where + ": give either height or topLevel");
                    }
                    result = step;
                    break;
                }
                case "createFloor":
                case "createCeiling":
                    // Floors and ceilings share one class, and the op passed to the constructor
                    // keeps which one was asked for.
                    result = new CreateSlabStep(index, op)
                    {
                        Outline = Ring(a, "outline", required: true),
                        Level = a.Text("level", 200, required: true),
                        Type = a.Text("type", 200),
                        Offset = a.Number("offset", -Far, Far),
                    };
                    break;
                case "createRoof":
                    result = new CreateRoofStep(index)
                    {
                        Outline = Ring(a, "outline", required: true),
                        Level = a.Text("level", 200, required: true),
                        Type = a.Text("type", 200),
                        Slope = a.Number("slope", 0, 89),
                        Overhang = a.Number("overhang", 0, 100),
                    };
                    break;
                case "createRoom":
                {
                    var step = new CreateRoomStep(index)
                    {
                        Level = a.Text("level", 200, required: true),
                        Point = a.Point2("point"),
                        Outline = Ring(a, "outline"),
                        Name = a.Text("name", 200),
                        Number = a.Text("number", 60),
                    };
                    // A room needs a point or an outline. Unlike walls, giving both is allowed.
                    if (step.Point == null && step.Outline == null)
                    {
                        throw BridgeException.Invalid(where + ": give point or outline");
                    }
                    result = step;
                    break;
                }
                case "createDoor":
                case "createWindow":
                {
                    // Doors and windows share one class. Sill is read only for windows, so for a
                    // door it is never read and stays null. Exactly one of at and point must be
                    // given.
                    var step = new CreateInsertStep(index, op)
                    {
                        Wall = a.Reference("wall", required: true),
                        At = a.Number("at", 0, Far),
                        Point = a.Point2("point"),
                        Type = a.Text("type", 200),
                        Sill = op == "createWindow" ? a.Number("sill", -100, 100) : null,
                        Flip = a.Flag("flip") ?? false,
                    };
                    if ((step.At == null) == (step.Point == null))
                    {
                        throw BridgeException.Invalid(where + ": give either at or point");
                    }
                    result = step;
                    break;
                }
                case "createColumn":
                {
                    var step = new CreateColumnStep(index)
                    {
                        Point = a.Point2("point", required: true).Value,
                        Level = a.Text("level", 200, required: true),
                        Type = a.Text("type", 200),
                        Height = a.Number("height", 0.01, 1000),
                        TopLevel = a.Text("topLevel", 200),
                        Rotation = a.Number("rotation", -360, 360),
                    };
                    // A column may give neither height nor topLevel; only giving both is refused,
                    // unlike walls and stairs.
                    if (step.Height != null && step.TopLevel != null)
                    {
                        throw BridgeException.Invalid(where + ": give height or topLevel, not both");
                    }
                    result = step;
                    break;
                }
                case "createBeam":
                {
                    var step = new CreateBeamStep(index)
                    {
                        Start = a.Point2("start", required: true).Value,
                        End = a.Point2("end", required: true).Value,
                        Level = a.Text("level", 200, required: true),
                        Type = a.Text("type", 200),
                        Offset = a.Number("offset", -Far, Far),
                    };
                    // Start and end closer than Geometry.SamePoint count as one point, which would
                    // give a beam of no length.
                    if (Geometry.Distance(step.Start, step.End) < Geometry.SamePoint)
                    {
                        throw a.Bad("end", "is the same point as start");
                    }
                    result = step;
                    break;
                }
                case "createStair":
                {
                    var step = new CreateStairStep(index)
                    {
                        Start = a.Point2("start", required: true).Value,
                        End = a.Point2("end", required: true).Value,
                        Level = a.Text("level", 200, required: true),
                        TopLevel = a.Text("topLevel", 200),
                        Height = a.Number("height", 0.1, 100),
                        Width = a.Number("width", 0.3, 20),
                        Type = a.Text("type", 200),
                    };
                    // The height and topLevel rule is checked before the distance rule, so a step
                    // that breaks both reports the height and topLevel problem.
                    if ((step.Height == null) == (step.TopLevel == null))
                    {
                        throw BridgeException.Invalid(where + ": give either height or topLevel");
                    }
                    if (Geometry.Distance(step.Start, step.End) < Geometry.SamePoint)
                    {
                        throw a.Bad("end", "is the same point as start");
                    }
                    result = step;
                    break;
                }
                case "createObject":
                    result = new CreateObjectStep(index)
                    {
                        Point = a.Point2("point", required: true).Value,
                        Level = a.Text("level", 200, required: true),
                        Type = a.Text("type", 200, required: true),
                        Rotation = a.Number("rotation", -360, 360),
                    };
                    break;
                case "createLevel":
                    result = new CreateLevelStep(index)
                    {
                        Name = a.Text("name", 200, required: true),
                        Elevation = a.Number("elevation", -10000, 10000, required: true).Value,
                    };
                    break;
                case "createLine":
                {
                    var step = new CreateLineStep(index)
                    {
                        Points = a.Points("points", 2, 1000, required: true),
                        Closed = a.Flag("closed") ?? false,
                        View = a.Text("view", 200),
                    };
                    // Only neighbouring points are compared, so a path may return to an earlier
                    // point. For [(0,0), (0,0), (1,0)] the error names points[1]. With closed set,
                    // the last point is not compared with the first.
                    for (int i = 1; i < step.Points.Count; i++)
                    {
                        if (Geometry.Distance(step.Points[i - 1], step.Points[i]) < Geometry.SamePoint)
                        {
                            throw a.Bad(string.Format("points[{0}]", i), "repeats the point before it");
                        }
                    }
                    // Two distinct points pass the repeat check but cannot be closed, so closed
                    // needs at least three points.
                    if (step.Closed && step.Points.Count < 3)
                    {
                        throw a.Bad("points", "needs at least 3 points to be closed");
                    }
                    result = step;
                    break;
                }
                case "createRegion":
                    result = new CreateRegionStep(index)
                    {
                        Outline = Ring(a, "outline", required: true),
                        View = a.Text("view", 200),
                        Type = a.Text("type", 200),
                    };
                    break;
                case "createText":
                    result = new CreateTextStep(index)
                    {
                        Point = a.Point2("point", required: true).Value,
                        Text = a.Text("text", 2000, required: true),
                        View = a.Text("view", 200),
                        Type = a.Text("type", 200),
                    };
                    break;
                case "createDimension":
                    result = new CreateDimensionStep(index)
                    {
                        Start = a.Point2("start", required: true).Value,
                        End = a.Point2("end", required: true).Value,
                        Offset = a.Number("offset", -Far, Far),
                        View = a.Text("view", 200),
                    };
                    break;
                case "setParameters":
                {
                    var step = new SetParametersStep(index)
                    {
                        Id = a.Reference("id", required: true),
                        Values = a.Object("values", 1, required: true),
                    };
                    // Every entry must have a name of 1 to 200 characters and a scalar value.
                    // Nested objects and arrays are refused, while null is accepted.
                    foreach (KeyValuePair<string, object> entry in step.Values)
                    {
                        if (entry.Key.Length == 0 || entry.Key.Length > 200)
                        {
                            throw a.Bad("values", "has a parameter name that is empty or longer than 200 characters");
                        }
                        if (entry.Value is JsonObject || entry.Value is List<object>)
                        {
                            throw a.Bad("values." + entry.Key, "must be a number, a string, true, false or null");
                        }
                    }
                    result = step;
                    break;
                }
                case "setType":
                    result = new SetTypeStep(index)
                    {
                        Ids = a.References("ids", 5000, required: true),
                        Type = a.Text("type", 200, required: true),
                    };
                    break;
                case "move":
                case "copy":
                    // Move and copy share one class, and the op keeps which one was asked for. By
                    // is read with a.Point as a double array, not with Point2 like the other
                    // coordinates.
                    result = new MoveStep(index, op)
                    {
                        Ids = a.References("ids", 5000, required: true),
                        By = a.Point("by", required: true),
                    };
                    break;
                case "rotate":
                    result = new RotateStep(index)
                    {
                        Ids = a.References("ids", 5000, required: true),
                        Center = a.Point2("center", required: true).Value,
                        Angle = a.Number("angle", -360, 360, required: true).Value,
                    };
                    break;
                case "delete":
                    result = new DeleteStep(index)
                    {
                        Ids = a.References("ids", 5000, required: true),
                    };
                    break;
                default:
                {
                    // All lists every name the reader knows, so a name that reaches here means
                    // the two have drifted apart.
                    throw new BridgeException("UNKNOWN_COMMAND", where + ": unknown step '" + op + "'");
                }
            }
            // RejectOthers runs after the switch, so every key a branch has read counts as known.
            // Cross-field errors raised inside a branch are reported before any unexpected key.
            a.RejectOthers();
            return result;
        }

        /// <summary>A polygon read from the request.</summary>
        private static List<Xy> Ring(Args a, string key, bool required = false)
        {
            // Returns null when an optional outline is absent. Otherwise the points go to
            // Geometry.Ring, and whatever it returns is what the step stores as its outline.
            List<Xy> points = a.Points(key, 3, 500, required);
            if (points == null)
            {
                return null;
            }
            try
            {
                return Geometry.Ring(points);
            }
            catch (ArgumentException error)
            {
                throw a.Bad(key, error.Message);
            }
        }
    }
}
