/*
 * Checks two editor rules. The first is a display-topology epoch tracker: once a later transition
 * is recorded, it treats earlier epochs as stale. Its payload parser turns text it cannot read
 * into an empty source and zero. The second is picture preview resolution, which prefers the media
 * file while it exists on disk, falls back to the thumbnail, and gives an empty string when both
 * paths are null.
 */
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Helper;
using Brireria.UI.Program.Helper;
using Xunit;

namespace Program.Tests.UIProgram.Editor
{
    public class EditorRuleTests
    {
        [Fact]
        public void DisplayTopology_OlderEpochsAreStaleAndForeignPayloadsParseEmpty()
        {
            var tracker = new DisplayTopologyEpochTracker();
            var (source, epoch) = DisplayTopologyPayload.TryParse(new DisplayTopologyPayload("monitor", 2));
            // Transitions are recorded in order, 2 then 3. Afterwards only epoch 3 reports current
            // for a GPU restore, and 2 reports false.
            tracker.OnTopologyTransition(epoch);
            tracker.OnTopologyTransition(DisplayTopologyPayload.TryParse(new DisplayTopologyPayload("monitor", 3)).epoch);

            Assert.Equal("monitor", source);
            Assert.False(tracker.IsGpuRestoreEpochCurrent(2));
            Assert.True(tracker.IsGpuRestoreEpochCurrent(3));
            Assert.Equal((string.Empty, 0), DisplayTopologyPayload.TryParse("not a payload"));
        }

        [Fact]
        public void PicturePreview_UsesTheFileWhileItExistsElseTheThumbnail()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var file = Path.Combine(dir, "a.png");
                var thumb = Path.Combine(dir, "a_thumb.png");
                // Only the thumbnail exists at this point, so the resolver falls back to it. Once
                // the file itself is written below, the file path wins.
                File.WriteAllText(thumb, "t");
                Assert.Equal(thumb, MediaPreviewSourceHelper.ResolvePicturePreviewSource(file, thumb));

                File.WriteAllText(file, "f");
                Assert.Equal(file, MediaPreviewSourceHelper.ResolvePicturePreviewSource(file, thumb));
                Assert.Equal(string.Empty, MediaPreviewSourceHelper.ResolvePicturePreviewSource(null, null));
            }
            finally
            {
                // The recursive delete removes both written files with the folder, and the finally
                // block runs it even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
