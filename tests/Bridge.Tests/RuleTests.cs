/*
 * Tests the bridge's plain helpers without a server or host: the JSON reader and writer, building
 * and checking undo plans, and resolving step references to created ids.
 */
using System.Collections.Generic;
using AlmeNex.Bridge;
using Xunit;

namespace AlmeNex.Bridge.Tests
{
    public sealed class RuleTests
    {
        [Fact]
        public void JsonReadsAndWritesEveryKindOfValue()
        {
            object value = JsonReader.Parse(" {\"b\": [true, false, null], \"a\": -1.5e2, \"s\": \"q\\\"\\u00e9\\n\", \"o\": {}} ");
            var root = Assert.IsType<JsonObject>(value);
            Assert.Equal(-150.0, root["a"]);
            Assert.Null(root["absent"]);
            Assert.Equal("{\"b\":[true,false,null],\"a\":-150,\"s\":\"q\\\"\u00e9\\n\",\"o\":{}}", JsonWriter.Write(root));
            // int, long, nullable int and double, and null are all written as plain numbers or
            // null.
            Assert.Equal("[1,2,3,0.5,null]", JsonWriter.Write(new List<object> { 1, 2L, (int?)3, 0.5, (double?)null }));
            // Set on an existing key replaces its value, and SetIfPresent with null adds nothing.
            Assert.Equal("{\"k\":2}", JsonWriter.Write(new JsonObject().Set("k", 1).SetIfPresent("n", null).Set("k", 2)));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{\"a\": 1,}")]
        [InlineData("[01]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("\"open")]
        [InlineData("tru")]
        [InlineData("{} {}")]
        public void BadJsonThrowsJsonException(string text)
        {
            // The cases are empty text, a trailing comma, a leading zero, a missing colon, an
            // unclosed string, a partial literal, and content after the value.
            Assert.Throws<JsonException>(() => JsonReader.Parse(text));
        }

        [Fact]
        public void UndoPlanReversesLastStepFirstThenDeletesWhatWasCreated()
        {
            var reversals = new List<IReadOnlyList<JsonObject>>
            {
                new List<JsonObject> { new JsonObject().Set("op", "move").Set("ids", new List<object> { "a" }) },
                new List<JsonObject>(),
                new List<JsonObject> { new JsonObject().Set("op", "setParameters").Set("id", "b") },
            };
            // The step lists are reversed last step first, and the empty middle one adds nothing;
            // a single delete of the created n1 ends the plan.
            List<object> plan = UndoPlan.Build(reversals, new List<string> { "n1" }, new List<string> { "a", "b" });
            Assert.Equal(
                "[{\"op\":\"setParameters\",\"id\":\"b\"},{\"op\":\"move\",\"ids\":[\"a\"]},{\"op\":\"delete\",\"ids\":[\"n1\"]}]",
                JsonWriter.Write(plan));
            Assert.Empty(UndoPlan.Violations(plan, new List<string> { "n1" }, new List<string> { "a", "b" }));
            // Without b among the allowed ids, the setParameters on b is the one violation.
            Assert.Single(UndoPlan.Violations(plan, new List<string> { "n1" }, new List<string> { "a" }));
        }

        [Fact]
        public void CreatedElementsResolveOnlyEarlierStepsWithinWhatTheyCreated()
        {
            var created = new CreatedElements();
            created.Record(0, new[] { "x", "y" });
            Assert.Equal("plain", created.Resolve("plain", 1));
            // "@0.1" means step 0, index 1, which is y; "@0.2" is past the two ids step 0 created,
            // and "@1.0" names step 1, which is not earlier than the resolving step 1.
            Assert.Equal("y", created.Resolve("@0.1", 1));
            Assert.Equal("INVALID_PARAMS", Assert.Throws<BridgeException>(() => created.Resolve("@0.2", 1)).Code);
            Assert.Throws<BridgeException>(() => created.Resolve("@1.0", 1));
        }
    }
}
