/*
 * SampleDrawing builds one drawing through a single ten-step apply and keeps the first id each
 * step created. Through IClassFixture every ReadTests test shares that drawing and its ids, and
 * the tests name elements by step index. Most tests only read. Show changes the view and the
 * selection, which SelectionIsOrderedBySpaceAndHandle and ShowSwitchesToTheLayoutOfTheObjects both
 * use. The latter ends back in Model with the selection cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace AlmeNex.AutoCad.Tests
{
    /// <summary>
    /// One stand-in AutoCAD with a drawing made through apply: lines, a text, a hatch, a dimension
    /// and an insert in Model, and a line, a text and an insert in Layout1.
    /// </summary>
    public sealed class SampleDrawing : IDisposable
    {
        public SampleDrawing()
        {
            Acad = StandIn.Start();
            // A verbatim string, so the doubled quotes are single quotes in the JSON; the Layout1
            // steps use sheet-sized coordinates and heights.
            JsonNode result = Acad.Result("apply", JsonNode.Parse(@"{""summary"": ""sample"", ""steps"": [
                {""op"": ""createLayer"", ""name"": ""Walls""},
                {""op"": ""createLine"", ""points"": [[0,0],[4,0],[4,3],[0,3]], ""closed"": true, ""layer"": ""Walls""},
                {""op"": ""createLine"", ""points"": [[0,0],[2,2]]},
                {""op"": ""createText"", ""point"": [1,1], ""text"": ""Room A"", ""height"": 0.25},
                {""op"": ""createRegion"", ""outline"": [[0,0],[4,0],[4,3],[0,3]], ""type"": ""ANSI31""},
                {""op"": ""createDimension"", ""start"": [0,0], ""end"": [4,0], ""offset"": -0.5},
                {""op"": ""createObject"", ""point"": [2,2], ""type"": ""Marker"", ""attributes"": {""LABEL"": ""M1""}},
                {""op"": ""createLine"", ""points"": [[0.01,0.01],[0.1,0.05]], ""view"": ""Layout1""},
                {""op"": ""createText"", ""point"": [0.02,0.02], ""text"": ""Sheet note"", ""height"": 0.005, ""view"": ""Layout1""},
                {""op"": ""createObject"", ""point"": [0.05,0.05], ""type"": ""Marker"", ""scale"": 0.01, ""view"": ""Layout1""}]}"));
            // Only the first created id of each step is kept, so Ids has ten entries and Ids[0] is
            // the layer, which element queries never list.
            Ids = result["steps"].AsArray().Select(s => (string)s["created"][0]).ToArray();
        }

        public StandIn Acad { get; }

        /// <summary>What each step created: layer, outline, line, text, hatch, dimension, insert, sheet line, sheet text, sheet insert.</summary>
        public string[] Ids { get; }

        public void Dispose() => Acad.Dispose();
    }

    public sealed class ReadTests : IClassFixture<SampleDrawing>
    {
        private readonly StandIn acad;
        private readonly string[] ids;

        public ReadTests(SampleDrawing drawing)
        {
            acad = drawing.Acad;
            ids = drawing.Ids;
        }

        /// <summary>
        /// Projects one string field of every element, in the order the answer gives them.
        /// </summary>
        private static List<string> Strings(JsonNode array, string key) =>
            array.AsArray().Select(e => (string)e[key]).ToList();

        [Fact]
        public void StatusDescribesTheDrawing()
        {
            JsonNode status = acad.Result("status");
            Assert.Equal("autocad", (string)status["product"]);
            Assert.Equal("1.0.0", (string)status["bridgeVersion"]);
            Assert.Contains("elements", status["commands"].AsArray().Select(c => (string)c));
            JsonNode document = status["document"];
            Assert.Equal("Drawing1.dwg", (string)document["name"]);
            Assert.Equal("mm", (string)document["units"]["unit"]);
            Assert.Equal(new[] { "Model", "Layout1" }, Strings(document["spaces"], "name"));
            Assert.Equal("Layout1", (string)document["layouts"][0]["name"]);
            Assert.False((bool)document["saved"]);
        }

        [Fact]
        public void SelectionIsOrderedBySpaceAndHandle()
        {
            // The ids are given out of creation order: insert, text, outline.
            acad.Result("show", new { ids = new[] { ids[6], ids[3], ids[1] }, action = "select" });
            JsonNode selection = acad.Result("selection", new { limit = 2 });
            Assert.Equal(3, (int)selection["total"]);
            // Ordered by handle, the first two of the three are the outline and then the text,
            // while total still counts all three.
            Assert.Equal(new[] { ids[1], ids[3] }, Strings(selection["elements"], "id"));
        }

        [Fact]
        public void ElementsFilterAndPage()
        {
            JsonNode all = acad.Result("elements");
            // Every element except the layer, Model first and then Layout1: ids 1 to 9 in creation
            // order.
            Assert.Equal(ids.Skip(1).ToList(), Strings(all["elements"], "id"));
            Assert.Equal(new[] { ids[1] }, Strings(acad.Result("elements", new { layer = "Walls" })["elements"], "id"));
            Assert.Equal(new[] { ids[8] }, Strings(acad.Result("elements", new { view = "Layout1", categories = new[] { "text" } })["elements"], "id"));
            // Lower-case "room" matches the text "Room A", so the text filter ignores case.
            Assert.Equal(new[] { ids[3] }, Strings(acad.Result("elements", new { text = "room" })["elements"], "id"));
            // The unknown "FFFF" is dropped, leaving the line and the dimension as total 2; offset
            // 1 skips the line and returns only the dimension.
            JsonNode page = acad.Result("elements", new { ids = new[] { ids[2], ids[5], "FFFF" }, offset = 1, limit = 5 });
            Assert.Equal(2, (int)page["total"]);
            Assert.Equal(new[] { ids[5] }, Strings(page["elements"], "id"));
            JsonNode wrong = acad.Send("elements", new { layer = "Nope" });
            Assert.Equal("NOT_FOUND", (string)wrong["error"]["code"]);
            // The details of an unknown layer list the layers that do exist, Walls among them.
            Assert.Contains("Walls", wrong["error"]["details"].ToJsonString());
            Assert.Equal("NOT_FOUND", acad.Error("elements", new { view = "Layout9" }));
        }

        [Fact]
        public void DetailsGiveParametersAndMissing()
        {
            JsonNode details = acad.Result("details", new { ids = new[] { ids[6], "ABCDE" } });
            JsonNode insert = details["elements"][0];
            Assert.Equal("Marker", (string)insert["name"]);
            // Block attributes appear as parameters named "attribute." plus the tag.
            JsonNode label = insert["parameters"].AsArray().Single(p => (string)p["name"] == "attribute.LABEL");
            Assert.Equal("M1", (string)label["value"]);
            Assert.Equal(new[] { "ABCDE" }, details["missing"].AsArray().Select(m => (string)m).ToArray());
            // An empty id list is refused rather than answered with nothing.
            Assert.Equal("INVALID_PARAMS", acad.Error("details", new { ids = new string[0] }));
        }

        [Fact]
        public void TypesCountWhatIsPlaced()
        {
            JsonNode types = acad.Result("types");
            JsonNode marker = types["objects"].AsArray().Single(o => (string)o["name"] == "Marker");
            // Placed counts model space only: the insert on Layout1 is not among them.
            Assert.Equal(1, (int)marker["count"]);
            Assert.Equal("Standard", (string)types["texts"][0]["name"]);
            Assert.Equal("ISO-25", (string)types["dimensions"][0]["name"]);
            // SOLID comes first with a count of its own even though no step placed it; the one
            // ANSI31 hatch gives the second entry a count of 1.
            Assert.Equal(new[] { "SOLID", "ANSI31" }, Strings(types["patterns"], "name"));
            Assert.Equal(1, (int)types["patterns"][1]["count"]);
            // Layers appear only when the categories ask for them.
            Assert.Null(types["layers"]);
            JsonNode layers = acad.Result("types", new { categories = new[] { "layer" } })["layers"];
            // Layer 0 holds eight of the elements; Layout1's overall viewport is no element.
            Assert.Equal(8, (int)layers.AsArray().Single(l => (string)l["name"] == "0")["count"]);
        }

        [Fact]
        public void ViewsListModelAndLayouts()
        {
            JsonNode views = acad.Result("views")["views"];
            Assert.Equal(new[] { "Model", "Layout1" }, Strings(views, "name"));
            Assert.True((bool)views[0]["active"]);
            Assert.Equal("sheet", (string)views[1]["kind"]);
        }

        [Fact]
        public void ShowSwitchesToTheLayoutOfTheObjects()
        {
            // Zooming to two Layout1 objects switches the active view to Layout1, and the unknown
            // id is listed as missing instead of failing the call.
            JsonNode shown = acad.Result("show", new { ids = new[] { ids[7], ids[8], "ABCDE" }, action = "zoom" });
            Assert.Equal(2, (int)shown["shown"]);
            Assert.Equal("Layout1", (string)shown["view"]["name"]);
            Assert.Equal(new[] { "ABCDE" }, shown["missing"].AsArray().Select(m => (string)m).ToArray());
            // With Model named, the Layout1 line is reported as elsewhere and the view stays
            // Model.
            JsonNode back = acad.Result("show", new { ids = new[] { ids[1], ids[7] }, action = "select", view = "Model" });
            Assert.Equal(new[] { ids[7] }, back["elsewhere"].AsArray().Select(m => (string)m).ToArray());
            Assert.Equal("Model", (string)back["view"]["name"]);
            Assert.Equal(0, (int)acad.Result("show", new { action = "clear" })["shown"]);
            // Clearing shows nothing and empties the selection that status reports.
            Assert.Equal(0, (int)acad.Result("status")["document"]["selection"]);
            // Only known actions are accepted; "isolate" is refused.
            Assert.Equal("INVALID_PARAMS", acad.Error("show", new { ids = new[] { ids[1] }, action = "isolate" }));
        }

        [Fact]
        public void ImageOfANamedLayoutLeavesTheActiveOne()
        {
            JsonNode image = acad.Result("image", new { view = "Layout1", width = 400 });
            byte[] png = Convert.FromBase64String((string)image["png"]);
            // The first four bytes are the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            Assert.Equal(400, (int)image["width"]);
            Assert.Equal("Layout1", (string)image["view"]["name"]);
            Assert.False((bool)image["view"]["active"]);
            // Rendering a named layout leaves Model as the active view.
            Assert.True((bool)acad.Result("views")["views"][0]["active"]);
            // Without a view, the image is of the active one.
            Assert.Equal("Model", (string)acad.Result("image", new { width = 200 })["view"]["name"]);
        }

        [Fact]
        public void RoomsAreRefusedWithAPointer()
        {
            JsonNode answer = acad.Send("rooms");
            Assert.Equal("UNKNOWN_COMMAND", (string)answer["error"]["code"]);
            Assert.Contains("elements", (string)answer["error"]["message"]);
        }
    }
}
