/*
 * Tests Layout conversions. Percent strings become pixel strings against a screen size, RefreshMax
 * sets the edit limits from that size, number properties are parsed from the strings, and Setxyzwh
 * reports each value to CallBack.
 */
using Brireria.Core.Program.Models.JsonModel;
using Xunit;

namespace Program.Tests.Core
{
    public class LayoutTests
    {
        [Fact]
        public void PercentLayoutFromDeviceBecomesPixelsOfTheProgramWithEditLimits()
        {
            // As a program read back from a device: the container layout is in percent.
            var layout = new Layout();
            // The arguments are given in the order x, y, width, height.
            layout.Setxyzwh("25%", "50%", "50%", "25%");

            layout.ConvertPercentToPixel(1920, 1080);
            layout.RefreshMax();

            // 25% of 1920 is 480, 50% of 1080 is 540, 50% of 1920 is 960, and 25% of 1080 is 270.
            Assert.Equal(("480", "540", "960", "270"), (layout.x, layout.y, layout.width, layout.height));
            Assert.Equal((1920d, 1080d), (layout.screenWidth, layout.screenHeight));
            // Each limit is the screen size minus the other dimension: 1920−960=960, 1080−270=810,
            // 1920−480=1440, 1080−540=540.
            Assert.Equal((960, 810, 1440, 540), (layout.XMax, layout.YMax, layout.WMax, layout.HMax));
        }

        [Fact]
        public void PixelAndMissingValuesStayAndOnlyTheirNumbersAreRead()
        {
            // An Excel header point carries only x and y.
            var point = new Layout { x = "12.5%", y = "100" };

            point.ConvertPercentToPixel(800, 600);

            // 12.5% of 800 is 100.
            Assert.Equal("100", point.x);
            Assert.Equal("100", point.y);
            Assert.Null(point.width);
            Assert.True(double.IsNaN(point.widthNum));
            // The number is read from the percent string as it stands, with no screen size
            // applied.
            Assert.Equal(25, new Layout { width = "25%" }.widthNum);
        }

        [Fact]
        public void EditorCallBackIsToldWhichValueChanged()
        {
            var calls = new List<(string, int)>();
            var layout = new Layout { CallBack = (type, value) => calls.Add((type, value)) };

            layout.Setxyzwh("10", "20", "30.7", "x");

            // "30.7" gives 30, not 31, and the non-numeric "x" gives 0.
            Assert.Equal(new[] { ("X", 10), ("Y", 20), ("W", 30), ("H", 0) }, calls);
        }
    }
}
