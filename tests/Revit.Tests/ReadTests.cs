/*
 * Builds a small house through the Revit API once for each test class, then checks the bridge's
 * read commands against it: status, selection, elements, details, rooms, types, views, show and
 * image. House creates the walls, floor, room, door and window in one transaction and keeps their
 * unique ids, so assertions can name the exact elements the bridge should return. Each ReadTests
 * instance first clears any selection or isolation a previous test left in the Level 1 plan. Some
 * tests still leave changes in the shared model: the image test's schedule and the crop box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace AlmeNex.Revit.Tests
{
    /// <summary>
    /// The stand-in Revit with a small house made through its own API: four walls of 8 × 6 m on
    /// Level 1, a floor, a room inside them, a door and a window in the first wall.
    /// </summary>
    public sealed class House : StandIn
    {
        public House()
        {
            // All building happens inside Invoke, and only the unique ids come back to the test
            // thread.
            var ids = Invoke(app =>
            {
                var document = app.ActiveUIDocument.Document;
                var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == "Level 1");
                using var transaction = new Transaction(document, "house");
                transaction.Start();
                var corners = new[] { P(0, 0), P(8, 0), P(8, 6), P(0, 6) };
                // Each wall runs from one corner to the next, and the modulo closes the loop from
                // (0,6) back to (0,0). Walls are 3 m high (about 9.84 ft) with no offset.
                var walls = corners.Select((c, i) => Wall.Create(document, Line.CreateBound(c, corners[(i + 1) % 4]),
                    document.GetDefaultElementTypeId(ElementTypeGroup.WallType), level.Id, Ft(3), 0, false, false)).ToList();
                var loop = new CurveLoop();
                for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
                var floor = Floor.Create(document, new List<CurveLoop> { loop }, document.GetDefaultElementTypeId(ElementTypeGroup.FloorType), level.Id);
                // Placed at the rectangle's centre, (4,3), so the room is bounded by the four
                // walls.
                var room = document.Create.NewRoom(level, new UV(Ft(4), Ft(3)));
                room.Number = "101";
                room.get_Parameter(BuiltInParameter.ROOM_NAME).Set("Living");
                FamilyInstance Insert(BuiltInCategory category, double at)
                {
                    var symbol = (FamilySymbol)document.GetElement(document.GetDefaultFamilyTypeId(new ElementId(category)));
                    // The default family type is activated before placing the instance, since
                    // Revit needs an active symbol for NewFamilyInstance.
                    symbol.Activate();
                    return document.Create.NewFamilyInstance(P(at, 0), symbol, walls[0], level, StructuralType.NonStructural);
                }
                // The door sits 2 m along and the window 5 m along the first wall, from (0,0) to
                // (8,0).
                var door = Insert(BuiltInCategory.OST_Doors, 2);
                var window = Insert(BuiltInCategory.OST_Windows, 5);
                transaction.Commit();
                // Unique ids are kept because the bridge names elements by them.
                return new[] { walls[0].UniqueId, floor.UniqueId, room.UniqueId, door.UniqueId, window.UniqueId };
            });
            (WallId, FloorId, RoomId, DoorId, WindowId) = (ids[0], ids[1], ids[2], ids[3], ids[4]);
        }

        public string WallId { get; }
        public string FloorId { get; }
        public string RoomId { get; }
        public string DoorId { get; }
        public string WindowId { get; }

        /// <summary>
        /// Revit's internal length unit is the foot. 1 ft is 0.3048 m, so 8 m becomes about 26.25
        /// ft.
        /// </summary>
        internal static double Ft(double metres) => metres / 0.3048;
        private static XYZ P(double x, double y) => new XYZ(Ft(x), Ft(y), 0);
    }

    public sealed class ReadTests : IClassFixture<House>
    {
        private readonly House revit;

        public ReadTests(House revit)
        {
            this.revit = revit;
            // xUnit makes a new instance for each test, so every test starts with show state
            // cleared in the Level 1 plan.
            revit.Result("show", new { action = "clear", view = PlanId() });
        }

        /// <summary>
        /// The id is taken with ToString, so whatever JSON kind the id has, it comes back as text.
        /// </summary>
        private string PlanId() => revit.Result("views")["views"].AsArray()
            .First(v => (string)v["kind"] == "plan" && (string)v["name"] == "Level 1")["id"].ToString();

        private static List<string> Texts(JsonNode array, string key) => array.AsArray().Select(n => (string)n[key]).ToList();

        [Fact]
        public void StatusAnswersTheProductAndTheDocument()
        {
            var status = revit.Result("status");
            Assert.Equal("revit", (string)status["product"]);
            Assert.Equal("2026", (string)status["productVersion"]);
            Assert.Contains("rooms", status["commands"].AsArray().Select(c => (string)c));
            Assert.DoesNotContain("createDimension", status["operations"].AsArray().Select(o => (string)o));
            var document = status["document"];
            Assert.Equal("Project1", (string)document["title"]);
            Assert.Equal("mm", (string)document["units"]["length"]);
            Assert.Equal("m²", (string)document["units"]["area"]);
            Assert.Equal("metric", (string)document["units"]["system"]);
            Assert.Equal("Level 1", (string)document["activeView"]["name"]);
            Assert.Equal(new[] { "Level 1", "Level 2" }, Texts(document["levels"], "name"));
            Assert.Equal(3.0, (double)document["levels"][1]["elevation"]);
        }

        [Fact]
        public void SelectionListsTheUsersSelectionInIdOrder()
        {
            // Selects the window before the wall, yet the answer lists the wall first, because ids
            // are ordered and the wall was created earlier.
            revit.Result("show", new { action = "select", ids = new[] { revit.WindowId, revit.WallId } });
            // limit 1 trims the listed elements but not "total".
            var selection = revit.Result("selection", new { limit = 1 });
            Assert.Equal(2, (int)selection["total"]);
            Assert.Equal(new[] { revit.WallId }, Texts(selection["elements"], "id"));
        }

        [Fact]
        public void ElementsFilterByCategoryLevelAndTextAndPage()
        {
            // Level 1 holds four walls and one door, five in all. Skipping one and taking two
            // yields two walls.
            var page = revit.Result("elements", new { categories = new[] { "wall", "door" }, level = "Level 1", offset = 1, limit = 2 });
            Assert.Equal(5, (int)page["total"]);
            Assert.Equal(new[] { "wall", "wall" }, Texts(page["elements"], "category"));
            var wall = revit.Result("elements", new { ids = new[] { revit.WallId } })["elements"][0];
            // Quantities come in metres: 8 m long, 0.2 m thick.
            Assert.Equal(8.0, (double)wall["quantities"]["length"]);
            Assert.Equal(0.2, (double)wall["quantities"]["thickness"]);
            // Only the door's text matches "flush".
            Assert.Equal(new[] { revit.DoorId }, Texts(revit.Result("elements", new { text = "flush" })["elements"], "id"));

            var unknown = revit.Send("elements", new { level = "Level 9" });
            Assert.Equal("NOT_FOUND", (string)unknown["error"]["code"]);
            // An unknown level answers with the existing level names in the error details.
            Assert.Equal(new[] { "Level 1", "Level 2" }, unknown["error"]["details"].AsArray().Select(d => (string)d));
        }

        [Fact]
        public void DetailsGiveParametersTypeParametersMaterialsAndHost()
        {
            var details = revit.Result("details", new { ids = new[] { revit.DoorId, revit.WallId, "nothing" } });
            // Unknown ids go to "missing" while the known ones are still answered, in the order
            // asked.
            Assert.Equal(new[] { "nothing" }, details["missing"].AsArray().Select(m => (string)m));
            var door = details["elements"][0];
            Assert.Equal(revit.WallId, (string)door["host"]);
            Assert.Contains(door["typeParameters"].AsArray(), p => (string)p["builtIn"] == "FAMILY_WIDTH_PARAM" && (double)p["value"] == 0.915);
            var wall = details["elements"][1];
            Assert.Contains(wall["parameters"].AsArray(), p => (string)p["name"] == "Unconnected Height" && (double)p["value"] == 3.0 && (string)p["unit"] == "m");
            var material = wall["materials"][0];
            Assert.Equal("Concrete, Cast-in-Place gray", (string)material["name"]);
            // One face of the 8 m × 3 m wall gives 24 m² of material.
            Assert.Equal(24.0, (double)material["area"]);
        }

        [Fact]
        public void RoomsGiveTheEnclosedRoomWithItsBoundary()
        {
            var room = revit.Result("rooms", new { level = "Level 1" })["rooms"][0];
            Assert.Equal("101", (string)room["number"]);
            Assert.Equal("Living", (string)room["name"]);
            Assert.Equal(48.0, (double)room["area"]);
            // The 8 × 6 room has a perimeter of 2 × (8 + 6) = 28 and four boundary segments.
            Assert.Equal(28.0, (double)room["perimeter"]);
            Assert.True((bool)room["enclosed"]);
            Assert.Equal(4, room["boundary"][0].AsArray().Count);
            Assert.Empty(revit.Result("rooms", new { level = "Level 2" })["rooms"].AsArray());
        }

        [Fact]
        public void TypesListEachTypeOnceWithItsDefault()
        {
            var types = revit.Result("types", new { categories = new[] { "wall", "door" } })["types"].AsArray();
            // Three wall types come first, then one door type. This order is what the assertion
            // expects.
            Assert.Equal(new[] { "wall", "wall", "wall", "door" }, types.Select(t => (string)t["category"]));
            var generic = types.Single(t => (string)t["label"] == "Basic Wall: Generic - 200mm");
            Assert.True((bool)generic["isDefault"]);
            Assert.Equal(0.2, (double)generic["thickness"]);
            Assert.Equal("Concrete, Cast-in-Place gray", (string)generic["layers"][0]["material"]);
            Assert.Equal("OneLevelBasedHosted", (string)types[3]["placement"]);
            var all = revit.Result("types")["types"].AsArray().Select(t => (string)t["id"]).ToList();
            // No type id may repeat across all categories.
            Assert.Equal(all.Count, all.Distinct().Count());
        }

        [Fact]
        public void ViewsListTheUsableViewsByKindAndName()
        {
            var views = revit.Result("views")["views"].AsArray();
            // The image test may have added a schedule.
            Assert.Equal(new[] { "3d", "ceiling", "drafting", "plan", "plan" }, views.Select(v => (string)v["kind"]).Where(k => k != "schedule"));
            Assert.Equal("{3D}", (string)views[0]["name"]);
        }

        [Fact]
        public void ShowSelectsZoomsIsolatesAndClears()
        {
            var zoom = revit.Result("show", new { action = "zoom", ids = new[] { revit.DoorId, "gone" } });
            // One element is found and shown; the unknown id goes to "missing". Zooming also
            // selects what it shows.
            Assert.Equal(1, (int)zoom["shown"]);
            Assert.Equal(new[] { "gone" }, zoom["missing"].AsArray().Select(m => (string)m));
            Assert.Equal(1, (int)revit.Result("selection")["total"]);
            var corners = revit.Invoke(app => app.ActiveUIDocument.GetOpenUIViews().Single(v => v.ViewId == app.ActiveUIDocument.ActiveView.Id).GetZoomCorners());
            // The zoom must frame the door tightly, between 0.9 and 3 m across in feet, rather
            // than the whole plan.
            Assert.InRange(corners[1].X - corners[0].X, House.Ft(0.9), House.Ft(3));

            // Isolating in {3D} makes that view active, so the checks that follow read the 3D
            // view's temporary mode.
            var isolated = revit.Result("show", new { action = "isolate", ids = new[] { revit.WallId }, view = "{3D}" });
            Assert.Equal("{3D}", (string)isolated["view"]["name"]);
            Assert.True(revit.Invoke(app => app.ActiveUIDocument.ActiveView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)));
            // Clearing ends the isolation and empties the selection.
            revit.Result("show", new { action = "clear" });
            Assert.False(revit.Invoke(app => app.ActiveUIDocument.ActiveView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)));
            Assert.Equal(0, (int)revit.Result("selection")["total"]);

            // "select" without ids is invalid.
            Assert.Equal("INVALID_PARAMS", (string)revit.Send("show", new { action = "select" })["error"]["code"]);
        }

        [Fact]
        public void ImageExportsAPngOfTheAskedWidth()
        {
            var image = revit.Result("image", new { view = "3d", width = 400 });
            var png = System.Convert.FromBase64String((string)image["png"]);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
            Assert.Equal(400, (int)image["width"]);
            Assert.Equal("{3D}", (string)image["view"]["name"]);

            // Creates a door schedule directly through the API. It stays in the model afterwards.
            string schedule = revit.Invoke(app =>
            {
                var document = app.ActiveUIDocument.Document;
                using var transaction = new Transaction(document, "schedule");
                transaction.Start();
                var view = ViewSchedule.CreateSchedule(document, new ElementId(BuiltInCategory.OST_Doors));
                transaction.Commit();
                return view.UniqueId;
            });
            // A schedule cannot be exported as an image, so the request is refused.
            Assert.Equal("READ_ONLY", (string)revit.Send("image", new { view = schedule })["error"]["code"]);
        }

        [Fact]
        public void ImageOfTheCroppedActivePlanWithASelectionRestoresTheCrop()
        {
            revit.Result("show", new { action = "select", ids = new[] { revit.DoorId }, view = PlanId() });
            // Turns the crop box on in the active Level 1 plan, after the door has been selected
            // there.
            revit.Invoke(app =>
            {
                var view = app.ActiveUIDocument.ActiveView;
                using var transaction = new Transaction(view.Document, "crop");
                transaction.Start();
                view.CropBoxActive = true;
                return transaction.Commit();
            });
            // The shown region of the window is exported, not the whole uncropped plan.
            var zoom = revit.Invoke(app => app.ActiveUIDocument.GetOpenUIViews()
                .First(v => v.ViewId == app.ActiveUIDocument.ActiveView.Id).GetZoomCorners());
            var image = revit.Result("image", new { width = 200 });
            Assert.Equal("plan", (string)image["view"]["kind"]);
            // The height follows the zoomed region's proportions. For example, a region 20 ft wide
            // and 10 ft tall at width 200 gives a height of 100.
            Assert.Equal((int)System.Math.Round(200 * (zoom[1].Y - zoom[0].Y) / (zoom[1].X - zoom[0].X)), (int)image["height"]);
            // Exporting must leave the crop box active as it was before.
            Assert.True(revit.Invoke(app => app.ActiveUIDocument.ActiveView.CropBoxActive));
        }
    }
}
