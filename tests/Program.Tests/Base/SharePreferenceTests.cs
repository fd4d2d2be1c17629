/*
 * Tests SharePreference, a string key/value store kept as a JSON file in the SpConfig config
 * folder. GetInstance returns one instance per file name and loads that file the first time, and
 * SetValueSync writes the whole map back. A file that does not parse leaves an empty store.
 */
using Brireria.Base.Utils.Helper;
using Config;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.Base
{
    public class SharePreferenceTests
    {
        /// <summary>
        /// Instances are cached per file name for the life of the process, so each test needs a
        /// name of its own.
        /// </summary>
        private static string NewFileName() => $"sp-{Guid.NewGuid():N}.json";

        [Fact]
        public void LoadsFile_AndSyncSetRewritesIt()
        {
            var fileName = NewFileName();
            var path = CommonFolderHelper.GetConfigPath(fileName, "SpConfig");
            // Written before the first GetInstance, because loading happens when the instance is
            // created.
            File.WriteAllText(path, "{\"k1\":\"v1\"}");

            var sp = SharePreference.GetInstance(fileName);
            Assert.Same(sp, SharePreference.GetInstance(fileName));
            Assert.Equal("v1", sp.GetValue("k1"));
            // A missing key reads as an empty string, and only TryGetValue tells it apart from a
            // stored empty value.
            Assert.Equal(string.Empty, sp.GetValue("missing"));
            Assert.False(sp.TryGetValue("missing", out _));

            sp.SetValueSync("k2", "v2");

            // k1 is still on disk after k2 is set, so the write saves the whole map.
            var onDisk = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            Assert.Equal("v1", onDisk["k1"]);
            Assert.Equal("v2", onDisk["k2"]);
        }

        [Fact]
        public void GetAllKeyValue_IsACopy()
        {
            var sp = SharePreference.GetInstance(NewFileName());
            sp.SetValueSync("a", "1");

            var all = sp.GetAllKeyValue();
            // The change to the returned dictionary must not reach the store.
            all["a"] = "changed";

            Assert.Equal("1", sp.GetValue("a"));
        }

        [Fact]
        public void BrokenFile_StartsEmpty()
        {
            var fileName = NewFileName();
            File.WriteAllText(CommonFolderHelper.GetConfigPath(fileName, "SpConfig"), "{not json");

            var sp = SharePreference.GetInstance(fileName);

            Assert.Empty(sp.GetAllKeyValue());
        }
    }
}
