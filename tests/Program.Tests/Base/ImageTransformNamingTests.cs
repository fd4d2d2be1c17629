/*
 * Tests the rotate and flip state kept in ImageTransformState (angle, horizontal flip, vertical
 * flip) and the file names built from it. Rotation steps move a flip to the other axis, and the
 * angle wraps into one turn. An output path has the form md5/md5_angle_mirror.ext, where mirror is
 * N, H, V or HV, and TryParseFromPath reads the md5 and state back from it. Other tests cover
 * angle normalization, rejected names and the video name, which has no mirror part.
 */
using System.IO;
using Brireria.Base.Utils.Helper;
using Xunit;

namespace Program.Tests.Base
{
    public class ImageTransformNamingTests
    {
        /// <summary>
        /// Lowercase 32-digit hex, so the built name and the parsed md5 compare equal as strings.
        /// </summary>
        private const string Md5 = "0123456789abcdef0123456789abcdef";

        [Fact]
        public void RotateFlip_NameAndPath_ParseBack()
        {
            // Trace: (0, false, false) flipped horizontally gives (0, true, false), and a
            // clockwise quarter turn then gives (90, false, true).
            var state = ImageTransformStateHelper.ApplyFlipH(new ImageTransformState(0, false, false));
            state = ImageTransformStateHelper.ApplyRotateCw(state);

            // A horizontal flip becomes a vertical one after a quarter turn
            Assert.Equal(new ImageTransformState(90, false, true), state);

            var path = ImageTransformStateHelper.BuildRotateOutputPath(Md5, state, ".png");
            Assert.Equal(Md5 + "_90_V.png", Path.GetFileName(path));
            // The parent folder is named after the md5, so every variant of one source sits
            // together.
            Assert.Equal(Md5, new DirectoryInfo(Path.GetDirectoryName(path)!).Name);

            Assert.True(ImageTransformStateHelper.TryParseFromPath(path, out var md5, out var parsed));
            Assert.Equal(Md5, md5);
            Assert.Equal(state, parsed);
        }

        [Fact]
        public void CounterClockwise_WrapsAndSwapsFlips()
        {
            // A counterclockwise turn from 0 wraps to 270, and the horizontal flip moves to the
            // vertical axis, as in the clockwise case.
            var state = ImageTransformStateHelper.ApplyRotateCcw(new ImageTransformState(0, true, false));
            Assert.Equal(new ImageTransformState(270, false, true), state);
            Assert.Equal("HV", ImageTransformStateHelper.ToMirrorKey(new ImageTransformState(0, true, true)));
        }

        [Theory]
        [InlineData(-90, 270)]
        [InlineData(450, 90)]
        [InlineData(360, 0)]
        public void Normalize_IntoOneTurn(int angle, int expected)
        {
            // Adds or subtracts whole turns into [0, 360): -90 becomes 270, 450 becomes 90 and 360
            // becomes 0.
            Assert.Equal(expected, ImageTransformStateHelper.Normalize(angle));
        }

        [Theory]
        [InlineData(135, 90)]
        [InlineData(-45, 270)]
        [InlineData(359, 270)]
        public void NormalizeToStep90_RoundsDown(int angle, int expected)
        {
            // After wrapping, the angle is rounded down to a multiple of 90: 135 gives 90, -45
            // gives 270 and 359 gives 270.
            Assert.Equal(expected, RotationAngleHelper.NormalizeToStep90(angle));
        }

        [Theory]
        [InlineData("abc_90_hv.png")]
        [InlineData("abc_45_N.png")]
        [InlineData("abc_90.png")]
        [InlineData("a_b_90_N.png")]
        [InlineData("")]
        public void TryParse_RejectsOtherNames(string name)
        {
            // Rejected in order: a lowercase mirror key, 45 (not a multiple of 90), a missing
            // mirror part, an extra underscore segment and the empty string. On failure both
            // outputs are reset, the md5 to "" and the state to default.
            Assert.False(ImageTransformStateHelper.TryParseFromPath(name, out var md5, out var state));
            Assert.Equal("", md5);
            Assert.Equal(default, state);
        }

        [Theory]
        [InlineData("mp4", "m_90.mp4")]
        [InlineData(".mp4", "m_90.mp4")]
        [InlineData("", "m_90")]
        public void VideoRotateName_AddsDot(string ext, string expected)
        {
            // A dot is added when the extension lacks one, and an empty extension leaves the name
            // with no dot at all.
            Assert.Equal(expected, ImageTransformStateHelper.BuildVideoRotateFileName("m", 90, ext));
        }
    }
}
