/*
 * Checks that PlayCoreJsonPath maps the planlistPath, mediaPath and pluginPath JSON keys both ways
 * with Newtonsoft.Json. It also checks what deserializing leaves when keys are absent and when
 * mediaPath is an explicit null.
 */
using Brireria.Base.Vplayer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.BaseVplayer
{
    public class PlayCoreJsonPathTests
    {
        [Fact]
        public void ReadsAndWritesThePlayCoreJsonKeys()
        {
            var json = "{\"planlistPath\":\"/p/plan.json\",\"mediaPath\":[\"/m1\",\"/m2\"],\"pluginPath\":\"/plugins\"}";

            var config = JsonConvert.DeserializeObject<PlayCoreJsonPath>(json);

            Assert.Equal("/p/plan.json", config.PlanlistPath);
            Assert.Equal(new[] { "/m1", "/m2" }, config.MediaPath);
            Assert.Equal("/plugins", config.PluginPath);
            // DeepEquals compares parsed token trees, so key order and whitespace in the
            // serialized output don't matter, but any extra or renamed key fails the round trip.
            Assert.True(JToken.DeepEquals(JObject.Parse(json), JObject.Parse(JsonConvert.SerializeObject(config))));
        }

        [Fact]
        public void MissingKeysKeepDefaultsAndNullMediaPathReplacesTheList()
        {
            var empty = JsonConvert.DeserializeObject<PlayCoreJsonPath>("{}");
            Assert.Equal(string.Empty, empty.PlanlistPath);
            Assert.Empty(empty.MediaPath);

            var nullMedia = JsonConvert.DeserializeObject<PlayCoreJsonPath>("{\"mediaPath\":null}");
            Assert.Null(nullMedia.MediaPath);
        }
    }
}
