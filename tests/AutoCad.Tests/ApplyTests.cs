/*
 * Drives the apply command against the AutoCAD that StandIn starts. ApplyHost starts one StandIn,
 * and every test in ApplyTests shares it, so each test must leave the drawing as it found it. A
 * test sends a set of steps and reads back what was drawn through the details, elements, status
 * and types commands. It then sends back the undo steps the answer carried and checks that they
 * take the drawing back. Created elements are found by step and position in the answer, and later
 * steps name them as "@step.position".
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace AlmeNex.AutoCad.Tests
{
    /// <summary>One stand-in AutoCAD for all apply tests; each test takes away what it drew.</summary>
    public sealed class ApplyHost : IDisposable
    {
        /// <summary>
        /// xUnit makes one ApplyHost for the whole class and disposes it after the last test, so
        /// StandIn is started and stopped only once.
        /// </summary>
        public StandIn Acad { get; } = StandIn.Start();
        public void Dispose() => Acad.Dispose();
    }

    /// <summary>apply through the bridge: each operation, then the rules the engine keeps.</summary>
    public sealed class ApplyTests : IClassFixture<ApplyHost>
    {
        private readonly StandIn acad;

        public ApplyTests(ApplyHost host) { acad = host.Acad; }

        /// <summary>
        /// The extra members in more go between the summary and the steps, so they must begin with
        /// a comma. For example, ", \"dryRun\": true" gives {"summary": "test", "dryRun": true,
        /// "steps": [...]}.
        /// </summary>
        private static JsonNode Set(string steps, string more = "") =>
            JsonNode.Parse("{\"summary\": \"test\"" + more + ", \"steps\": " + steps + "}");

        private JsonNode Apply(string steps, string more = "") => acad.Result("apply", Set(steps, more));

        /// <summary>Sends the undo plan a result answered back as a drawing set.</summary>
        private void Undo(JsonNode result) =>
            acad.Result("apply", new JsonObject { ["summary"] = "undo", ["steps"] = result["undo"]["steps"].DeepClone() });

        /// <summary>
        /// FirstOrDefault turns an empty elements list into null, and that null is how the tests
        /// prove an element is gone.
        /// </summary>
        private JsonNode Details(string id) =>
            acad.Result("details", new { ids = new[] { id } })["elements"].AsArray().FirstOrDefault();

        /// <summary>
        /// First throws when no parameter has the name, so a missing parameter fails the test
        /// instead of reading as null.
        /// </summary>
        private static JsonNode Parameter(JsonNode element, string name) =>
            element["parameters"].AsArray().First(p => (string)p["name"] == name)["value"];

        /// <summary>
        /// This reads the ids a step created, in order; n picks one when a step created several.
        /// </summary>
        private static string Made(JsonNode result, int step, int n = 0) => (string)result["steps"][step]["created"][n];

        private int Total() => (int)acad.Result("elements")["total"];

        private JsonNode Document() => acad.Result("status")["document"];

        /// <summary>
        /// This gives null when the drawing has no layer of that name, as after an undo.
        /// </summary>
        private JsonNode Layer(string name) =>
            acad.Result("types", new { categories = new[] { "layer" } })["layers"].AsArray().FirstOrDefault(l => (string)l["name"] == name);

        /// <summary>
        /// The JSON is written compactly without spaces, which is why points compare as "[3,0,0]".
        /// </summary>
        private static string Json(JsonNode node) => node.ToJsonString();

        // ---- each operation ----------------------------------------------------

        [Fact]
        public void CreateLayerAddsTheLayerWithColourAndLinetype()
        {
            JsonNode result = Apply("""[{"op": "createLayer", "name": "Fence", "color": 3, "linetype": "DASHED"}]""");
            JsonNode layer = Layer("Fence");
            Assert.Equal(3, (int)layer["color"]);
            Assert.Equal("DASHED", (string)layer["linetype"]);
            Undo(result);
            Assert.Null(Layer("Fence"));
        }

        [Fact]
        public void CreateLineDrawsAPolylineOnItsLayer()
        {
            // The closed polyline runs from 0,0 to 4,0 to 4,3 and back. Its length is 4 + 3 + 5 =
            // 12, and it encloses half of 4 by 3, an area of 6.
            JsonNode result = Apply("""
                [{"op": "createLayer", "name": "Edges"},
                 {"op": "createLine", "points": [[0, 0], [4, 0], [4, 3]], "closed": true, "layer": "Edges"}]
                """);
            // Step 0 made the layer, so the line is the first thing step 1 created.
            JsonNode line = Details(Made(result, 1));
            Assert.Equal("LWPOLYLINE", (string)line["nativeCategory"]);
            Assert.Equal("Edges", (string)line["layer"]);
            Assert.True((bool)line["closed"]);
            Assert.Equal(12, (double)line["quantities"]["length"]);
            Assert.Equal(6, (double)line["quantities"]["area"]);
            Undo(result);
            Assert.Null(Details(Made(result, 1)));
            // The layer came from the same set, so the same undo plan removes it as well.
            Assert.Null(Layer("Edges"));
        }

        [Fact]
        public void CreateRegionHatchesWithAPatternOrParallelLines()
        {
            // A named pattern keeps its name, and spacing alone gives user-defined parallel lines
            // placed on Layout1. An outline with neither is filled solid. The first square is 2 by
            // 2, so its area is 4.
            JsonNode result = Apply("""
                [{"op": "createRegion", "outline": [[0, 0], [2, 0], [2, 2], [0, 2]], "type": "ANSI31", "scale": 2, "angle": 45},
                 {"op": "createRegion", "outline": [[5, 0], [7, 0], [7, 2]], "spacing": 0.1, "view": "Layout1"},
                 {"op": "createRegion", "outline": [[0, 0], [1, 0], [1, 1]]}]
                """);
            JsonNode pattern = Details(Made(result, 0)), lines = Details(Made(result, 1)), solid = Details(Made(result, 2));
            Assert.Equal("ANSI31", (string)pattern["type"]);
            Assert.Equal(4, (double)pattern["quantities"]["area"]);
            Assert.Equal("_USER", (string)lines["type"]);
            Assert.Equal("Layout1", (string)lines["space"]);
            Assert.Equal("SOLID", (string)solid["type"]);
            Undo(result);
            Assert.Null(Details(Made(result, 0)));
        }

        [Fact]
        public void CreateTextWritesSingleLineOrParagraphText()
        {
            // Plain one-line text becomes TEXT, while text holding a line break becomes MTEXT.
            // MTEXT escapes the braces and writes the break as \P, so "a{b}" followed by "c" is
            // stored as a\{b\}\Pc.
            JsonNode result = Apply("""
                [{"op": "createText", "point": [1, 1], "text": "Hello", "height": 0.25, "rotation": 30, "type": "standard"},
                 {"op": "createText", "point": [1, 2], "text": "a{b}\nc"}]
                """);
            JsonNode single = Details(Made(result, 0)), paragraph = Details(Made(result, 1));
            Assert.Equal("TEXT", (string)single["nativeCategory"]);
            Assert.Equal(0.25, (double)Parameter(single, "height"));
            Assert.Equal(30, (double)Parameter(single, "rotation"));
            Assert.Equal("MTEXT", (string)paragraph["nativeCategory"]);
            Assert.Equal("a\\{b\\}\\Pc", (string)Parameter(paragraph, "text"));
            Undo(result);
            Assert.Null(Details(Made(result, 1)));
        }

        [Fact]
        public void CreateDimensionMeasuresWithItsLineOffset()
        {
            // The offset of -1 puts the dimension line one unit below the measured points on y =
            // 0, so the box reaches down to y = -1. The measured length stays 4.
            JsonNode result = Apply("""[{"op": "createDimension", "start": [0, 0], "end": [4, 0], "offset": -1, "type": "ISO-25", "height": 0.2}]""");
            JsonNode dimension = Details(Made(result, 0));
            Assert.Equal("ISO-25", (string)dimension["type"]);
            Assert.Equal(4, (double)dimension["quantities"]["length"]);
            Assert.Equal(-1, (double)dimension["box"]["min"][1]);
            Undo(result);
            Assert.Null(Details(Made(result, 0)));
        }

        [Fact]
        public void CreateObjectInsertsTheBlockWithItsAttributes()
        {
            // The block is asked for as "marker" and found as "Marker", and the attribute tag
            // "label" is read back as "attribute.LABEL". Both names are therefore matched without
            // regard to case.
            JsonNode result = Apply("""
                [{"op": "createObject", "type": "marker", "point": [10, 10], "rotation": 90, "scale": [2, 2, 1],
                  "attributes": {"label": "B7"}}]
                """);
            JsonNode insert = Details(Made(result, 0));
            Assert.Equal("Marker", (string)insert["name"]);
            Assert.Equal("B7", (string)Parameter(insert, "attribute.LABEL"));
            Assert.Equal(90, (double)Parameter(insert, "rotation"));
            Assert.Equal("[2,2,1]", Json(Parameter(insert, "scale")));
            Undo(result);
            Assert.Null(Details(Made(result, 0)));
        }

        [Fact]
        public void SetParametersWritesValuesAndTheDrawingUnitAndTheUndoPlanPutsThemBack()
        {
            // The text is made in its own set so that the next set's undo plan holds only edits.
            // The asserts further down show the drawing starts in millimetres.
            JsonNode made = Apply("""[{"op": "createText", "point": [0, 0], "text": "Old", "height": 0.5}]""");
            string id = Made(made, 0);
            // The id "drawing" names the drawing itself, so the second step changes the drawing
            // unit rather than an element.
            JsonNode result = Apply("[{\"op\": \"setParameters\", \"id\": \"" + id + "\", \"values\": {\"text\": \"New\", \"height\": 1, \"color\": \"#FF0000\"}},"
                + " {\"op\": \"setParameters\", \"id\": \"drawing\", \"values\": {\"unit\": \"m\"}}]");
            JsonNode text = Details(id);
            Assert.Equal("New", (string)Parameter(text, "text"));
            Assert.Equal("#FF0000", (string)Parameter(text, "color"));
            // One metre written in millimetres, now read in metres.
            Assert.Equal(1000, (double)Parameter(text, "height"));
            Assert.Equal("m", (string)Document()["units"]["unit"]);

            // One undo puts back the text, the height, the colour and the unit together. The
            // colour returns to ByLayer, the value it held before.
            Undo(result);
            text = Details(id);
            Assert.Equal("Old", (string)Parameter(text, "text"));
            Assert.Equal(0.5, (double)Parameter(text, "height"));
            Assert.Equal("ByLayer", (string)Parameter(text, "color"));
            Assert.Equal("mm", (string)Document()["units"]["unit"]);
            // This removes the text, the last thing this test left in the shared drawing.
            Undo(made);
        }

        [Fact]
        public void MoveShiftsAndTheUndoPlanShiftsBack()
        {
            JsonNode made = Apply("""[{"op": "createText", "point": [1, 1], "text": "M"}]""");
            string id = Made(made, 0);
            // Moving the point 1,1 by 2,-1 gives 3,0, and the answer gives the point with z = 0 as
            // a third coordinate.
            JsonNode result = Apply("[{\"op\": \"move\", \"ids\": [\"" + id + "\"], \"by\": [2, -1]}]");
            Assert.Equal("[3,0,0]", Json(Details(id)["location"]["point"]));
            Undo(result);
            Assert.Equal("[1,1,0]", Json(Details(id)["location"]["point"]));
            Undo(made);
        }

        [Fact]
        public void RotateTurnsAboutTheCentreAndTheUndoPlanTurnsBack()
        {
            JsonNode made = Apply("""[{"op": "createObject", "type": "Marker", "point": [2, 0]}]""");
            string id = Made(made, 0);
            // Turning 2,0 by 90 degrees about 1,0 turns its offset of 1,0 into 0,1. The block
            // therefore ends at 1,1, and its rotation reads 90.
            JsonNode result = Apply("[{\"op\": \"rotate\", \"ids\": [\"" + id + "\"], \"center\": [1, 0], \"angle\": 90}]");
            JsonNode turned = Details(id);
            Assert.Equal("[1,1,0]", Json(turned["location"]["point"]));
            Assert.Equal(90, (double)turned["location"]["rotation"]);
            Undo(result);
            Assert.Equal("[2,0,0]", Json(Details(id)["location"]["point"]));
            Undo(made);
        }

        [Fact]
        public void CopyPlacesACopyWithItsOwnAttributes()
        {
            // "@0.0" names the first element step 0 created in this same set, so the copy acts on
            // the block just inserted.
            JsonNode result = Apply("""
                [{"op": "createObject", "type": "Marker", "point": [0, 0], "attributes": {"LABEL": "Q"}},
                 {"op": "copy", "ids": ["@0.0"], "by": [5, 0]}]
                """);
            JsonNode copy = Details(Made(result, 1));
            Assert.Equal("[5,0,0]", Json(copy["location"]["point"]));
            Assert.Equal("Q", (string)Parameter(copy, "attribute.LABEL"));
            // The copy carries the attribute once, not a second time beside the one it was copied
            // from.
            Assert.Single(copy["parameters"].AsArray(), p => (string)p["name"] == "attribute.LABEL");
            Assert.Equal("[0,0,0]", Json(Details(Made(result, 0))["location"]["point"]));
            Undo(result);
            Assert.Null(Details(Made(result, 1)));
        }

        [Fact]
        public void DeleteErasesAndTellsTheWayBackItCannotReturnIt()
        {
            // The line is made in a set of its own and then erased, so nothing of this test
            // remains and no undo follows.
            string id = Made(Apply("""[{"op": "createLine", "points": [[0, 0], [1, 0]]}]"""), 0);
            JsonNode result = Apply("[{\"op\": \"delete\", \"ids\": [\"" + id + "\"]}]");
            Assert.Null(Details(id));
            Assert.Equal(id, (string)result["deleted"][0]["id"]);
            Assert.Equal("delete", (string)result["undo"]["irreversible"][0]["reason"]);
            Assert.Empty(result["undo"]["steps"].AsArray());
        }

        // ---- the rules -----------------------------------------------------------

        private const string Every = """
            [{"op": "createLayer", "name": "Trial"},
             {"op": "createLine", "points": [[0, 0], [4, 0]], "layer": "Trial"},
             {"op": "createRegion", "outline": [[0, 0], [2, 0], [2, 2]]},
             {"op": "createText", "point": [1, 1], "text": "T"},
             {"op": "createDimension", "start": [0, 0], "end": [4, 0]},
             {"op": "createObject", "type": "Marker", "point": [3, 3]},
             {"op": "setParameters", "id": "@3.0", "values": {"text": "U"}},
             {"op": "setParameters", "id": "drawing", "values": {"unit": "cm"}},
             {"op": "move", "ids": ["@1.0"], "by": [1, 0]},
             {"op": "rotate", "ids": ["@2.0"], "center": [0, 0], "angle": 90},
             {"op": "copy", "ids": ["@5.0"], "by": [1, 0]},
             {"op": "delete", "ids": ["@4.0"]}]
            """;

        [Fact]
        public void DryRunAnswersWhatItWouldDoAndLeavesTheDrawingAsItWas()
        {
            int total = Total();
            // The revision is read before the dry run, so an unchanged revision afterwards proves
            // the drawing was not touched.
            string revision = (string)Document()["revision"];
            JsonNode result = Apply(Every, ", \"dryRun\": true");
            Assert.False((bool)result["applied"]);
            Assert.Null(result["nativeUndo"]);
            Assert.Equal(6, result["created"].AsArray().Count);
            Assert.Equal("drawing", (string)result["changed"][0]["id"]);
            Assert.Equal(total, Total());
            Assert.Null(Layer("Trial"));
            JsonNode document = Document();
            Assert.Equal(revision, (string)document["revision"]);
            Assert.Equal("mm", (string)document["units"]["unit"]);
        }

        [Fact]
        public void RealRunIsKeptUnderOneUndoNameAndItsPlanTakesItAway()
        {
            int total = Total();
            JsonNode result = Apply(Every);
            Assert.True((bool)result["applied"]);
            Assert.Equal("AlmeNex: test", (string)result["nativeUndo"]);
            // Six elements are drawn (the line, region, text, dimension, marker and its copy), and
            // the dimension is then deleted, so the count grows by 5. The layer is not counted
            // among the elements.
            Assert.Equal(total + 5, Total());
            Assert.NotNull(Layer("Trial"));
            Undo(result);
            Assert.Equal(total, Total());
            Assert.Null(Layer("Trial"));
            // Besides the elements and the layer, the undo also takes the unit back from cm to mm.
            Assert.Equal("mm", (string)Document()["units"]["unit"]);
        }

        [Theory]
        [InlineData("""{"op": "createLine", "points": [[0, 0], [1, 0]], "layer": "Nowhere"}""")]
        [InlineData("""{"op": "createObject", "type": "Nothing", "point": [0, 0]}""")]
        [InlineData("""{"op": "createObject", "type": "Marker", "point": [0, 0], "attributes": {"NOTAG": "x"}}""")]
        [InlineData("""{"op": "move", "ids": ["FFFFF"], "by": [1, 0]}""")]
        public void AnUnknownNameFailsTheWholeSetAndKeepsNothing(string step)
        {
            int total = Total();
            string code = acad.Error("apply", Set("[{\"op\": \"setParameters\", \"id\": \"drawing\", \"values\": {\"unit\": \"m\"}},"
                + " {\"op\": \"createLayer\", \"name\": \"Kept\"}, {\"op\": \"createLine\", \"points\": [[0, 0], [1, 1]]}, " + step + "]"));
            Assert.Equal("NOT_FOUND", code);
            Assert.Equal(total, Total());
            Assert.Null(Layer("Kept"));
            Assert.Equal("mm", (string)Document()["units"]["unit"]);
        }

        [Fact]
        public void ReferencesNameWhatEarlierStepsCreatedOnly()
        {
            // A reference to a later step is answered INVALID_PARAMS. So is a reference to a
            // position past what its step created: the layer step made one thing, so "@0.1" names
            // nothing.
            Assert.Equal("INVALID_PARAMS", acad.Error("apply", Set("""
                [{"op": "move", "ids": ["@1.0"], "by": [1, 0]}, {"op": "createLine", "points": [[0, 0], [1, 0]]}]
                """)));
            Assert.Equal("INVALID_PARAMS", acad.Error("apply", Set("""
                [{"op": "createLayer", "name": "Ref"}, {"op": "move", "ids": ["@0.1"], "by": [1, 0]}]
                """)));
            // A created element a later step deleted no longer exists.
            Assert.Equal("ROLLED_BACK", acad.Error("apply", Set("""
                [{"op": "createLine", "points": [[0, 0], [1, 0]]}, {"op": "delete", "ids": ["@0.0"]},
                 {"op": "move", "ids": ["@0.0"], "by": [1, 0]}]
                """)));
        }

        [Fact]
        public void TolerateMissingSkipsStepsWhoseElementsAreAllMissing()
        {
            // With tolerateMissing, step 1 names only a missing id and is skipped. Step 2 still
            // runs because "@0.0" exists. Both missing ids are listed as "step N: id", and dryRun
            // keeps the line out of the drawing.
            JsonNode result = Apply("""
                [{"op": "createLine", "points": [[0, 0], [1, 0]]},
                 {"op": "move", "ids": ["FFFFE"], "by": [1, 0]},
                 {"op": "move", "ids": ["FFFFD", "@0.0"], "by": [1, 0]}]
                """, ", \"tolerateMissing\": true, \"dryRun\": true");
            Assert.True((bool)result["steps"][1]["skipped"]);
            Assert.Null(result["steps"][2]["skipped"]);
            Assert.Equal("[\"step 1: FFFFE\",\"step 2: FFFFD\"]", Json(result["missed"]));
        }

        [Fact]
        public void ExpectRefusesAnotherDrawingAndDeletionsNotNamed()
        {
            string id = Made(Apply("""[{"op": "createLine", "points": [[0, 0], [1, 0]]}]"""), 0);
            string delete = "[{\"op\": \"delete\", \"ids\": [\"" + id + "\"]}]";
            // An expected document other than the open one is refused with DOCUMENT_CHANGED.
            Assert.Equal("DOCUMENT_CHANGED", acad.Error("apply", Set(delete, ", \"expect\": {\"document\": \"elsewhere\"}")));
            string document = (string)Document()["id"];
            // An empty deletes list allows no deletion, so deleting the line breaks the
            // expectation, the set is rolled back and the line stays. Naming the line's id lets
            // the same delete go through.
            Assert.Equal("ROLLED_BACK", acad.Error("apply", Set(delete, ", \"expect\": {\"document\": \"" + document + "\", \"deletes\": []}")));
            Assert.NotNull(Details(id));
            Apply(delete, ", \"expect\": {\"document\": \"" + document + "\", \"deletes\": [\"" + id + "\"]}");
            Assert.Null(Details(id));
        }
    }
}
