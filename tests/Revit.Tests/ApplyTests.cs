/*
 * Sends JSON change sets to the bridge's "apply" command and checks two things: the answer, and
 * the document state as read back through other bridge commands. Set wraps a step array into a
 * change set. Apply expects success and Refused expects failure. Details, Parameter and Total read
 * the outcome, and Undo replays the undo plan an answer carries. Steps are numbered by their
 * position in the array, so the step numbers in messages and in Made follow that order. OnDocument
 * reaches the Revit document directly for state the bridge does not report, and for setting up
 * refusal conditions.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;

namespace AlmeNex.Revit.Tests
{
    /// <summary>apply through the bridge: each operation, then the rules a change set keeps. Each test
    /// takes back what it made, so the stand-in's new project stays as it was.</summary>
    public sealed class ApplyTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// Four joined walls around an 8 × 6 m rectangle. Wherever this prefix is used, it takes
        /// steps 0 to 3, so any step placed after it starts at index 4.
        /// </summary>
        private const string Walls = """
            {"op": "createWall", "start": [0, 0], "end": [8, 0], "level": "Level 1", "topLevel": "Level 2"},
            {"op": "createWall", "start": [8, 0], "end": [8, 6], "level": "Level 1", "topLevel": "Level 2"},
            {"op": "createWall", "start": [8, 6], "end": [0, 6], "level": "Level 1", "topLevel": "Level 2"},
            {"op": "createWall", "start": [0, 6], "end": [0, 0], "level": "Level 1", "topLevel": "Level 2"}
            """;

        private const string Outline = "[[0, 0], [8, 0], [8, 6], [0, 6]]";

        /// <summary>A small house: every creating operation once.</summary>
        private const string House = "[" + Walls + ", " + """
            {"op": "createFloor", "outline": [[0, 0], [8, 0], [8, 6], [0, 6]], "level": "Level 1"},
            {"op": "createCeiling", "outline": [[0, 0], [8, 0], [8, 6], [0, 6]], "level": "Level 1", "offset": 2.6},
            {"op": "createRoof", "outline": [[0, 0], [8, 0], [8, 6], [0, 6]], "level": "Level 2", "slope": 30, "overhang": 0.5},
            {"op": "createDoor", "wall": "@0.0", "at": 2},
            {"op": "createWindow", "wall": "@2.0", "point": [4, 6], "sill": 0.9},
            {"op": "createRoom", "level": "Level 1", "outline": [[0, 0], [8, 0], [8, 6], [0, 6]], "name": "Living", "number": "101"},
            {"op": "createColumn", "point": [4, 3], "level": "Level 1", "topLevel": "Level 2"},
            {"op": "createBeam", "start": [0, 3], "end": [8, 3], "level": "Level 2"},
            {"op": "createStair", "start": [1, 1], "end": [1, 5], "level": "Level 1", "topLevel": "Level 2"},
            {"op": "createObject", "point": [6, 4], "level": "Level 1", "type": "Desk: 1525 x 762mm"},
            {"op": "createLevel", "name": "Level 3", "elevation": 6},
            {"op": "createLine", "points": [[0, -1], [8, -1]]},
            {"op": "createRegion", "outline": [[9, 0], [10, 0], [10, 1], [9, 1]]},
            {"op": "createText", "point": [4, -2], "text": "Small house"}
            ]
            """;

        /// <summary>
        /// Fixture shared by every test in the class, so each test must leave the document's
        /// element count as it found it.
        /// </summary>
        private readonly StandIn revit;

        public ApplyTests(StandIn revit) { this.revit = revit; }

        /// <summary>
        /// Builds the change set by string concatenation. Extra top-level fields in "more" must
        /// therefore start with a comma, e.g. ", \"dryRun\": true", or the JSON does not parse.
        /// </summary>
        private static JsonNode Set(string steps, string more = "") =>
            JsonNode.Parse("{\"summary\": \"test\"" + more + ", \"steps\": " + steps + "}");

        private JsonNode Apply(string steps, string more = "") => revit.Result("apply", Set(steps, more));

        /// <summary>The error an apply answers, which must fail.</summary>
        private JsonNode Refused(string steps, string more = "")
        {
            // Uses Send rather than Result so the raw answer with its "ok" flag comes back. The
            // assertion message carries the whole answer for diagnosis when the set unexpectedly
            // succeeds.
            JsonNode answer = revit.Send("apply", Set(steps, more));
            Assert.False((bool)answer["ok"], answer.ToJsonString());
            return answer["error"];
        }

        /// <summary>Sends the undo plan a result answered back as a change set.</summary>
        private JsonNode Undo(JsonNode result) =>
            revit.Result("apply", new JsonObject { ["summary"] = "undo", ["steps"] = result["undo"]["steps"].DeepClone() });

        /// <summary>
        /// Answers null when the id is not found, which is how tests check that an element is gone
        /// after an undo or delete.
        /// </summary>
        private JsonNode Details(string id) =>
            revit.Result("details", new { ids = new[] { id } })["elements"].AsArray().FirstOrDefault();

        /// <summary>
        /// First throws when no parameter has that display name, so a misspelt name fails the test
        /// rather than yielding null.
        /// </summary>
        private static JsonNode Parameter(JsonNode element, string name) =>
            element["parameters"].AsArray().First(p => (string)p["name"] == name)["value"];

        /// <summary>
        /// Picks the n-th id created by a step. For the House set, Made(result, 7) is the door,
        /// because the four walls, floor, ceiling and roof occupy steps 0 to 6.
        /// </summary>
        private static string Made(JsonNode result, int step, int n = 0) => (string)result["steps"][step]["created"][n];

        private static JsonNode Created(JsonNode result, string category) =>
            result["created"].AsArray().First(e => (string)e["category"] == category);

        /// <summary>
        /// Counts all elements the bridge reports. Comparing before and after a test shows whether
        /// anything was kept.
        /// </summary>
        private int Total() => (int)revit.Result("elements")["total"];

        private static string Json(JsonNode node) => node.ToJsonString();

        /// <summary>
        /// OnDocument needs a result type, so callers that only change state end their lambda with
        /// an assignment or a dummy return value.
        /// </summary>
        private T OnDocument<T>(Func<Document, T> work) => revit.Invoke(app => work(app.ActiveUIDocument.Document));

        // ---- the small house ---------------------------------------------------------

        [Fact]
        public void DryRunOfTheHouseAnswersWhatItWouldCreateAndKeepsNothing()
        {
            // Captured so the dry run can be shown to leave the element count unchanged.
            int before = Total();
            JsonNode result = Apply(House, ", \"dryRun\": true");
            Assert.False((bool)result["applied"]);
            Assert.Null(result["nativeUndo"]);
            // Four walls plus fourteen other operations give 18 step results, even though nothing
            // is committed.
            Assert.Equal(18, result["steps"].AsArray().Count);
            var categories = result["created"].AsArray().Select(e => (string)e["category"]).ToList();
            // The stair step also yields "railing" entries, and createRegion reports its element
            // under "shape". Every category must appear in the dry-run answer.
            foreach (string category in new[] { "wall", "floor", "ceiling", "roof", "door", "window", "room", "column",
                         "beam", "stair", "railing", "object", "level", "line", "shape", "text" })
                Assert.Contains(category, categories);
            Assert.Equal(before, Total());
            // The createLevel step would add Level 3. Two levels still being there shows the dry
            // run dropped it as well.
            Assert.Equal(2, revit.Result("status")["document"]["levels"].AsArray().Count);
        }

        [Fact]
        public void TheKeptHouseShowsInElementsRoomsAndDetailsAndItsUndoPlanTakesItBack()
        {
            // Captured so the count after undoing the whole house can be compared with it.
            int before = Total();
            JsonNode result = Apply(House);
            Assert.True((bool)result["applied"]);
            // The native undo entry carries the set's summary "test" after a fixed prefix.
            Assert.Equal("AlmeNex: test", (string)result["nativeUndo"]);
            // Exactly the House's four walls exist, which holds only if earlier tests undid their
            // own walls.
            Assert.Equal(4, (int)revit.Result("elements", new { categories = new[] { "wall" } })["total"]);

            JsonNode room = revit.Result("rooms", new { level = "Level 1" })["rooms"][0];
            Assert.Equal("Living", (string)room["name"]);
            // The room fills the 8 × 6 outline, so 48 m².
            Assert.Equal(48.0, (double)room["area"]);
            // Step 7 is the door, placed with "@0.0", that is, in the first wall created by step
            // 0.
            JsonNode door = Details(Made(result, 7));
            Assert.Equal(Made(result, 0), (string)door["host"]);
            // Two metres along the wall from (0,0) to (8,0) puts the door at (2,0,0).
            Assert.Equal(Json(new JsonArray(2, 0, 0)), Json(door["location"]["point"]));
            // Inserting the door also counts as a change to its host wall, so the wall's id
            // appears in that step's "changed" list.
            Assert.Contains(Made(result, 0), result["steps"][7]["changed"].AsArray().Select(c => (string)c));

            // One undo plan must take back all 18 steps, leaving the count as before and no rooms.
            Undo(result);
            Assert.Equal(before, Total());
            Assert.Empty(revit.Result("rooms")["rooms"].AsArray());
        }

        [Theory]
        [InlineData("""{"op": "createFloor", "outline": [[0, 0], [8, 0], [8, 6]], "level": "Level 1", "type": "Marble"}""", "NOT_FOUND", "no floor type 'Marble'")]
        [InlineData("""{"op": "createColumn", "point": [1, 1], "level": "Level 9"}""", "NOT_FOUND", "no level 'Level 9'")]
        [InlineData("""{"op": "createDoor", "wall": "@0.0", "point": [4, 2]}""", "INVALID_PARAMS", "away from the wall")]
        public void AFailingStepFailsTheWholeSetAndNothingIsKept(string step, string code, string message)
        {
            int before = Total();
            // The bad step follows the four walls, so it is step 4 and the message must begin
            // "step 4: ". The walls before it must not survive either.
            JsonNode error = Refused("[" + Walls + ", " + step + "]");
            Assert.Equal(code, (string)error["code"]);
            Assert.StartsWith("step 4: ", (string)error["message"]);
            Assert.Contains(message, (string)error["message"]);
            Assert.Equal(before, Total());
        }

        // ---- each operation ----------------------------------------------------------

        [Fact]
        public void CreateWallRunsUpToItsTopLevelOrItsHeight()
        {
            // The first wall rises to Level 2 at 3 m from a 0.5 m base offset, so its height is 3
            // − 0.5 = 2.5. The second wall has no type and gets the default.
            JsonNode result = Apply("""
                [{"op": "createWall", "start": [0, 0], "end": [5, 0], "level": "Level 1", "topLevel": "Level 2", "baseOffset": 0.5, "type": "Exterior - Brick on Mtl. Stud"},
                 {"op": "createWall", "start": [0, 0], "end": [0, 4], "level": "Level 1", "height": 2.5}]
                """);
            JsonNode topped = Details(Made(result, 0));
            Assert.Equal("Basic Wall: Exterior - Brick on Mtl. Stud", (string)topped["type"]);
            Assert.Equal(2.5, (double)topped["quantities"]["height"]);
            Assert.Equal(0.5, (double)Parameter(topped, "Base Offset"));
            Assert.Equal(5.0, (double)topped["quantities"]["length"]);
            Assert.Equal(2.5, (double)Details(Made(result, 1))["quantities"]["height"]);
            // Steps without a "type" report defaultType true.
            Assert.True((bool)result["steps"][1]["defaultType"]);
            Undo(result);
            // After undo the first wall no longer resolves.
            Assert.Null(Details(Made(result, 0)));
        }

        [Fact]
        public void CreateFloorAndCeilingFillTheOutlineAtTheirOffsets()
        {
            // The floor sits on Level 2 at 3 m with a −0.1 offset, so its top is at 2.9. The
            // ceiling starts 2.4 above Level 1 at 0.
            JsonNode result = Apply("[" + """
                {"op": "createFloor", "outline": [[0, 0], [8, 0], [8, 6], [0, 6]], "level": "Level 2", "offset": -0.1},
                {"op": "createCeiling", "outline": [[0, 0], [8, 0], [8, 6], [0, 6]], "level": "Level 1", "offset": 2.4}
                """ + "]");
            JsonNode floor = Created(result, "floor");
            Assert.Equal(48.0, (double)floor["quantities"]["area"]);
            Assert.Equal(2.9, (double)floor["box"]["max"][2]);
            Assert.Equal(2.4, (double)Created(result, "ceiling")["box"]["min"][2]);
            Undo(result);
        }

        [Fact]
        public void CreateRoofGrowsTheOutlineByItsOverhangAndSlopes()
        {
            // With a 0.5 overhang the 8 × 6 outline grows to 9 × 7, starting at (−0.5, −0.5), at
            // Level 2's height of 3.
            JsonNode result = Apply("""[{"op": "createRoof", "outline": [[0, 0], [8, 0], [8, 6], [0, 6]], "level": "Level 2", "slope": 45, "overhang": 0.5}]""");
            JsonNode roof = Created(result, "roof");
            Assert.Equal(Json(new JsonArray(-0.5, -0.5, 3)), Json(roof["box"]["min"]));
            // 9 × 7 m of eaves, sloped at 45°: √2 times the footprint.
            Assert.Equal(63 * Math.Sqrt(2), (double)roof["quantities"]["area"], 6);
            Undo(result);
        }

        [Fact]
        public void CreateRoomDrawsItsSeparationLinesAndWarnsOutsideAnyEnclosure()
        {
            // The room comes with one separation line per outline side: a four-point outline
            // yields the room plus four lines, five ids in all.
            JsonNode result = Apply("""[{"op": "createRoom", "level": "Level 1", "outline": [[0, 0], [5, 0], [5, 4], [0, 4]], "name": "Hall", "number": "7"}]""");
            Assert.Equal(5, result["steps"][0]["created"].AsArray().Count);
            JsonNode room = revit.Result("rooms")["rooms"][0];
            Assert.Equal("Hall", (string)room["name"]);
            Assert.Equal("7", (string)room["number"]);
            Assert.Equal(20.0, (double)room["area"]);
            // An outline closed by its own lines gives an enclosed room, so no warning is raised.
            Assert.Empty(result["warnings"].AsArray());
            Undo(result);

            // A point-placed room far from any boundary still succeeds in a dry run, but carries
            // the not-enclosed warning.
            JsonNode loose = Apply("""[{"op": "createRoom", "level": "Level 1", "point": [50, 50]}]""", ", \"dryRun\": true");
            Assert.Contains("not in a properly enclosed region", (string)loose["warnings"][0]);
        }

        [Fact]
        public void CreateDoorAndWindowGoIntoTheirWall()
        {
            // Both inserts name the wall by "@0.0". The window's point (5, 0.1) lies 0.1 m off the
            // wall line, yet it is placed on the wall at (5,0,0).
            JsonNode result = Apply("""
                [{"op": "createWall", "start": [0, 0], "end": [8, 0], "level": "Level 1", "height": 3},
                 {"op": "createDoor", "wall": "@0.0", "at": 2, "flip": true},
                 {"op": "createWindow", "wall": "@0.0", "point": [5, 0.1], "sill": 1.1}]
                """);
            JsonNode door = Details(Made(result, 1));
            JsonNode window = Details(Made(result, 2));
            Assert.Equal(Made(result, 0), (string)door["host"]);
            Assert.Equal(Json(new JsonArray(5, 0, 0)), Json(window["location"]["point"]));
            Assert.Equal(1.1, (double)Parameter(window, "Sill Height"));
            // Flip state is not in the bridge's details, so it is read from the FamilyInstance
            // directly.
            Assert.True(OnDocument(d => ((FamilyInstance)d.GetElement(Made(result, 1))).FacingFlipped));
            Undo(result);
        }

        [Fact]
        public void CreateColumnRunsToItsTopLevelOrHeightTurned()
        {
            // The first column runs from Level 1 at 0 up to Level 2 at 3 m. The second stops at
            // 2.2 m and uses a structural column type.
            JsonNode result = Apply("""
                [{"op": "createColumn", "point": [2, 2], "level": "Level 1", "topLevel": "Level 2", "rotation": 30},
                 {"op": "createColumn", "point": [4, 2], "level": "Level 1", "height": 2.2, "type": "Concrete-Rectangular-Column: 300 x 450mm"}]
                """);
            JsonNode turned = Details(Made(result, 0));
            Assert.Equal(30.0, (double)turned["location"]["rotation"]);
            Assert.Equal(3.0, (double)turned["box"]["max"][2]);
            JsonNode structural = Details(Made(result, 1));
            Assert.Equal(2.2, (double)structural["box"]["max"][2]);
            // A structural column type lands in the structural columns category rather than in
            // plain columns.
            Assert.Equal("OST_StructuralColumns", (string)structural["nativeCategory"]);
            Undo(result);
        }

        [Fact]
        public void CreateBeamLiesAtItsOffset()
        {
            // A single offset on the step is applied to both the start and the end level offsets
            // of the beam.
            JsonNode result = Apply("""[{"op": "createBeam", "start": [0, 3], "end": [8, 3], "level": "Level 2", "offset": -0.2}]""");
            JsonNode beam = Details(Made(result, 0));
            Assert.Equal(-0.2, (double)Parameter(beam, "Start Level Offset"));
            Assert.Equal(-0.2, (double)Parameter(beam, "End Level Offset"));
            Undo(result);
        }

        [Fact]
        public void CreateStairRisesToTheLevelAboveWithItsRailings()
        {
            // The run goes along y from (1,1) to (1,5), so the 1.2 m width shows up as the stair's
            // x extent.
            JsonNode result = Apply("""[{"op": "createStair", "start": [1, 1], "end": [1, 5], "level": "Level 1", "topLevel": "Level 2", "width": 1.2}]""");
            // The stair comes first, followed by two railings, in this order.
            Assert.Equal(new[] { "stair", "railing", "railing" }, result["created"].AsArray().Select(e => (string)e["category"]));
            JsonNode stair = Created(result, "stair");
            Assert.Equal(3.0, (double)stair["box"]["max"][2]);
            Assert.Equal(1.2, (double)stair["box"]["max"][0] - (double)stair["box"]["min"][0], 6);
            Undo(result);
            // Undo must take the railings back along with the stair.
            Assert.Empty(revit.Result("elements", new { categories = new[] { "stair", "railing" } })["elements"].AsArray());
        }

        [Fact]
        public void CreateObjectPlacesALevelBasedFamilyOnly()
        {
            JsonNode result = Apply("""[{"op": "createObject", "point": [6, 4], "level": "Level 1", "type": "Desk: 1525 x 762mm", "rotation": 90}]""");
            JsonNode desk = Created(result, "object");
            Assert.Equal(Json(new JsonArray(6, 4, 0)), Json(desk["location"]["point"]));
            Assert.Equal(90.0, (double)desk["location"]["rotation"]);
            Undo(result);

            // A beam family type is not level-based, so createObject refuses it.
            JsonNode error = Refused("""[{"op": "createObject", "point": [0, 0], "level": "Level 1", "type": "Concrete-Rectangular Beam: 300 x 600mm"}]""");
            Assert.Contains("level-based families only", (string)error["message"]);
        }

        [Fact]
        public void CreateLevelAddsTheLevelWithItsFloorPlan()
        {
            // The new level is expected to be listed last, after Level 1 and Level 2.
            JsonNode result = Apply("""[{"op": "createLevel", "name": "Roof", "elevation": 6.5}]""");
            JsonNode level = revit.Result("status")["document"]["levels"].AsArray().Last();
            Assert.Equal("Roof", (string)level["name"]);
            Assert.Equal(6.5, (double)level["elevation"]);
            // A plan view named after the level is made with it.
            Assert.Contains(revit.Result("views")["views"].AsArray(), v => (string)v["name"] == "Roof" && (string)v["kind"] == "plan");
            Undo(result);
            Assert.Equal(2, revit.Result("status")["document"]["levels"].AsArray().Count);
            // A name already used by a level is rejected as invalid.
            Assert.Equal("INVALID_PARAMS", (string)Refused("""[{"op": "createLevel", "name": "Level 2", "elevation": 9}]""")["code"]);
        }

        [Fact]
        public void CreateLineRegionAndTextDrawInAPlanOrDraftingViewOnly()
        {
            // Three points with "closed" give three segments, the last returning from (2,2) to
            // (0,0). Steps without "view" draw in the active Level 1 plan.
            JsonNode result = Apply("""
                [{"op": "createLine", "points": [[0, 0], [2, 0], [2, 2]], "closed": true},
                 {"op": "createRegion", "outline": [[0, 0], [1, 0], [1, 1], [0, 1]], "view": "Drafting 1", "type": "Diagonal Crosshatch"},
                 {"op": "createText", "point": [3, 3], "text": "Entrance"}]
                """);
            Assert.Equal(3, result["steps"][0]["created"].AsArray().Count);
            Assert.Equal("Level 1", (string)result["steps"][0]["view"]);
            Assert.Equal("Drafting 1", (string)result["steps"][1]["view"]);
            // The 1 × 1 region outline gives an area of 1.
            Assert.Equal(1.0, (double)Created(result, "shape")["quantities"]["area"]);
            // The text content is read from the TextNote itself.
            Assert.Equal("Entrance", OnDocument(d => ((TextNote)d.GetElement(Made(result, 2))).Text));
            Undo(result);

            // The 3D view cannot take annotation, so the step is refused as read-only.
            Assert.Equal("READ_ONLY", (string)Refused("""[{"op": "createText", "point": [0, 0], "text": "x", "view": "{3D}"}]""")["code"]);
        }

        [Fact]
        public void SetParametersChangesValuesAndItsUndoPutsThemBack()
        {
            JsonNode wall = Apply("""[{"op": "createWall", "start": [0, 0], "end": [8, 0], "level": "Level 1", "height": 3}]""");
            string id = Made(wall, 0);
            // Parameters can be named by display name ("Comments") or by built-in name.
            // WALL_BASE_OFFSET reads back as "Base Offset".
            JsonNode result = Apply("[{\"op\": \"setParameters\", \"id\": \"" + id + "\", \"values\": {\"Comments\": \"south\", \"WALL_BASE_OFFSET\": 0.2}}]");
            // Only the edited wall is listed as changed.
            Assert.Equal(new[] { id }, result["changed"].AsArray().Select(e => (string)e["id"]));
            Assert.Equal("south", (string)Parameter(Details(id), "Comments"));
            Assert.Equal(0.2, (double)Parameter(Details(id), "Base Offset"));
            Undo(result);
            // The undo restores the base offset of 0 the wall had when created.
            Assert.Equal(0.0, (double)Parameter(Details(id), "Base Offset"));

            // The wall's length is derived from its geometry, so setting it is refused.
            Assert.Equal("READ_ONLY", (string)Refused("[{\"op\": \"setParameters\", \"id\": \"" + id + "\", \"values\": {\"Length\": 2}}]")["code"]);
            // The wall made for this test is removed by its own undo plan.
            Undo(wall);
        }

        [Fact]
        public void SetTypeChangesTheTypeAndItsUndoTurnsItBack()
        {
            JsonNode walls = Apply("[" + Walls + "]");
            // Only the first two of the four walls are retyped. The rest keep the default type,
            // and all four are removed by the final undo.
            string[] ids = Enumerable.Range(0, 2).Select(i => Made(walls, i)).ToArray();
            JsonNode result = Apply("[{\"op\": \"setType\", \"ids\": [\"" + ids[0] + "\", \"" + ids[1] + "\"], \"type\": \"Interior - 138mm Partition (1-hr)\"}]");
            Assert.Equal("Basic Wall: Interior - 138mm Partition (1-hr)", (string)result["steps"][0]["type"]);
            Assert.Equal("Basic Wall: Interior - 138mm Partition (1-hr)", (string)Details(ids[1])["type"]);
            Undo(result);
            // Undo returns the wall to the default type it was created with.
            Assert.Equal("Basic Wall: Generic - 200mm", (string)Details(ids[0])["type"]);
            // The type is looked up by label, and a label matching no wall type fails with
            // NOT_FOUND.
            Assert.Equal("NOT_FOUND", (string)Refused("[{\"op\": \"setType\", \"ids\": [\"" + ids[0] + "\"], \"type\": \"Generic 150mm\"}]")["code"]);
            Undo(walls);
        }

        [Fact]
        public void MoveRotateAndCopyChangeThePlacesAndTheUndoPlanTakesThemBack()
        {
            // Makes a 4 m wall with a door 1 m along it, plus a free desk at (2,2), to be moved,
            // rotated and copied.
            JsonNode made = Apply("""
                [{"op": "createWall", "start": [0, 0], "end": [4, 0], "level": "Level 1", "height": 3},
                 {"op": "createDoor", "wall": "@0.0", "at": 1},
                 {"op": "createObject", "point": [2, 2], "level": "Level 1", "type": "Desk: 1525 x 762mm"}]
                """);
            string wall = Made(made, 0), door = Made(made, 1), desk = Made(made, 2);
            // The steps run in order, so the copy starts from the desk after its rotation.
            JsonNode result = Apply("[{\"op\": \"move\", \"ids\": [\"" + wall + "\"], \"by\": [0, 1]},"
                + " {\"op\": \"rotate\", \"ids\": [\"" + desk + "\"], \"center\": [0, 0], \"angle\": 90},"
                + " {\"op\": \"copy\", \"ids\": [\"" + desk + "\"], \"by\": [1, 0]}]");
            Assert.Equal(Json(new JsonArray(0, 1, 0)), Json(Details(wall)["location"]["start"]));
            // The door goes with its wall.
            Assert.Equal(Json(new JsonArray(1, 1, 0)), Json(Details(door)["location"]["point"]));
            // Rotating (2,2) by 90° about the origin gives (−2,2).
            Assert.Equal(Json(new JsonArray(-2, 2, 0)), Json(Details(desk)["location"]["point"]));
            // The copy is the rotated desk shifted by (1,0), so it sits at (−1,2).
            Assert.Equal(Json(new JsonArray(-1, 2, 0)), Json(Details(Made(result, 2))["location"]["point"]));
            // The wall and the desk each appear once, though the desk is touched by two steps. The
            // copy is not among the changed elements.
            Assert.Equal(new[] { wall, desk }, result["changed"].AsArray().Select(e => (string)e["id"]));

            Undo(result);
            Assert.Equal(Json(new JsonArray(0, 0, 0)), Json(Details(wall)["location"]["start"]));
            Assert.Equal(Json(new JsonArray(2, 2, 0)), Json(Details(desk)["location"]["point"]));
            // Undo also removes the copy that step 2 created.
            Assert.Null(Details(Made(result, 2)));
            Undo(made);
        }

        [Fact]
        public void DeleteRemovesWhatItNamesAndIsIrreversible()
        {
            JsonNode made = Apply("""[{"op": "createText", "point": [0, 0], "text": "gone soon"}]""");
            // The text is deleted rather than undone, so this test leaves nothing behind.
            JsonNode result = Apply("[{\"op\": \"delete\", \"ids\": [\"" + Made(made, 0) + "\"]}]");
            Assert.Equal(Made(made, 0), (string)result["deleted"][0]["id"]);
            // The undo plan records the delete as irreversible, with reason "delete".
            Assert.Equal("delete", (string)result["undo"]["irreversible"][0]["reason"]);
            Assert.Null(Details(Made(made, 0)));
        }

        // ---- the rules of a change set ---------------------------------------------------

        [Fact]
        public void AnotherDocumentOrAnOperationRevitDoesNotMakeIsRefusedBeforeAnythingHappens()
        {
            int before = Total();
            string level = """{"op": "createLevel", "name": "L", "elevation": 9}""";
            // A document id in "expect" that does not match the open document is refused outright.
            Assert.Equal("DOCUMENT_CHANGED", (string)Refused("[" + level + "]", ", \"expect\": {\"document\": \"another\"}")["code"]);
            // createDimension is step 1, and the level at step 0 before it must not be created
            // either.
            JsonNode error = Refused("[" + level + """, {"op": "createDimension", "start": [0, 0], "end": [1, 0]}]""");
            Assert.Equal("UNKNOWN_COMMAND", (string)error["code"]);
            Assert.StartsWith("step 1: ", (string)error["message"]);
            Assert.Equal(before, Total());

            string document = (string)revit.Result("status")["document"]["id"];
            // With the matching document id, the same set is applied and then undone at once.
            Undo(Apply("[" + level + "]", ", \"expect\": {\"document\": \"" + document + "\"}"));
        }

        [Fact]
        public void AReadOnlyOrBusyProjectIsRefused()
        {
            const string level = """[{"op": "createLevel", "name": "L", "elevation": 9}]""";
            // The assignment expression's value serves as the lambda's result. The finally block
            // resets the flag so later tests are not refused.
            OnDocument(d => d.IsReadOnly = true);
            try { Assert.Equal("READ_ONLY", (string)Refused(level)["code"]); }
            finally { OnDocument(d => d.IsReadOnly = false); }

            // A transaction left open on the document makes apply report that another change is in
            // progress. It is rolled back in finally.
            Transaction other = OnDocument(d => { var t = new Transaction(d, "someone else's"); t.Start(); return t; });
            try { Assert.Contains("middle of another change", (string)Refused(level)["message"]); }
            finally { OnDocument(d => other.RollBack()); }
        }

        [Fact]
        public void InAWorksharedProjectElementsOthersHoldOrCentralChangedAreRefused()
        {
            JsonNode made = Apply("""[{"op": "createText", "point": [0, 0], "text": "shared"}]""");
            string id = Made(made, 0);
            string change = "[{\"op\": \"move\", \"ids\": [\"" + id + "\"], \"by\": [1, 0]}]";
            // Workshared mode is switched on directly on the document, and the element's numeric
            // id is what the Borrowed and ChangedInCentral sets hold.
            long number = OnDocument(d => { d.IsWorkshared = true; return d.GetElement(id).Id.Value; });
            try
            {
                // Marking the element as borrowed under an owner name makes both a real apply and
                // a dry run fail. The ownership check does not depend on dryRun.
                OnDocument(d => d.Borrowed[number] = "Maria");
                foreach (string dry in new[] { "", ", \"dryRun\": true" })
                {
                    JsonNode error = Refused(change, dry);
                    Assert.Equal("NOT_OWNED", (string)error["code"]);
                    Assert.Contains("belong to Maria", (string)error["message"]);
                }
                // An element changed in central but not yet reloaded is refused with a request to
                // reload.
                OnDocument(d => { d.Borrowed.Clear(); return d.ChangedInCentral.Add(number); });
                Assert.Contains("reload the latest changes", (string)Refused(change)["message"]);
                OnDocument(d => { d.ChangedInCentral.Clear(); return 0; });
                // Once both sets are cleared, the move succeeds.
                Apply(change);
            }
            finally { OnDocument(d => { d.IsWorkshared = false; d.Borrowed.Clear(); d.ChangedInCentral.Clear(); return 0; }); }
            Undo(made);
        }

        [Fact]
        public void ExpectDeletesGuardsWhatRevitWouldTakeAlong()
        {
            JsonNode made = Apply("""
                [{"op": "createWall", "start": [0, 0], "end": [8, 0], "level": "Level 1", "height": 3},
                 {"op": "createDoor", "wall": "@0.0", "at": 2}]
                """);
            string wall = Made(made, 0), door = Made(made, 1);
            string delete = "[{\"op\": \"delete\", \"ids\": [\"" + wall + "\"]}]";
            // Listing only the wall in "deletes" means the deletion must take nothing else with
            // it. Deleting the wall would also take its hosted door, so the set is rolled back and
            // the door remains.
            JsonNode error = Refused(delete, ", \"expect\": {\"document\": \"" + revit.Result("status")["document"]["id"] + "\", \"deletes\": [\"" + wall + "\"]}");
            Assert.Equal("ROLLED_BACK", (string)error["code"]);
            Assert.Contains("also delete the door " + door, (string)error["message"]);
            Assert.NotNull(Details(door));

            JsonNode result = Apply(delete);
            // Without the guard, the deletion takes the wall and then the door, in that order.
            Assert.Equal(new[] { wall, door }, result["deleted"].AsArray().Select(d => (string)d["id"]));
        }

        [Fact]
        public void TolerateMissingSkipsAStepWhoseElementsAreGoneAndListsThem()
        {
            const string step = """[{"op": "move", "ids": ["no-such-element"], "by": [1, 0]}]""";
            // By default an unknown id fails the whole set.
            Assert.Equal("NOT_FOUND", (string)Refused(step)["code"]);
            JsonNode result = Apply(step, ", \"tolerateMissing\": true");
            Assert.True((bool)result["steps"][0]["skipped"]);
            // With tolerateMissing the step is marked skipped, and each missed id is listed as
            // "step N: id".
            Assert.Equal("step 0: no-such-element", (string)result["missed"][0]);
        }
    }
}
