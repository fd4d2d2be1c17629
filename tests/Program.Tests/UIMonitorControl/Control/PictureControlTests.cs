/*
 * Covers the picture page in two ways. BrightnessService and ColorTemperatureService, singletons
 * pointed at a DeviceStandin for each test, are checked by writing values and reading them back.
 * The schedule dialogs' static BuildSolution methods are checked without a device: they sort rows
 * by time or ambient level and return null for rejected input.
 */
using Brireria.Bll.Device.Control;
using brireria.Core.Device.Control.Brightness.Model;
using brireria.Core.Device.Control.ColorTemperature.Model;
using brireria.Core.Device.Control.CommonModel.CommonEnum;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.MonitorControl.ViewModel.ControlChildVM;
using Device.Standin;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIMonitorControl.Control
{
    /// <summary>The picture page's device calls (brightness, colour temperature) and its schedule dialogs' rules.</summary>
    public class PictureControlTests : IDisposable
    {
        private readonly DeviceStandin _device = new("SN-PIC");
        private readonly DeviceModel _model;

        public PictureControlTests()
        {
            _model = _device.Model("SN-PIC");
            BrightnessService.Instance.SetDeviceModel(_model);
            ColorTemperatureService.Instance.SetDeviceModel(_model);
        }

        public void Dispose() => _device.Dispose();

        [Fact]
        public async Task BrightnessModeValueAndColourTemperatureReachTheDeviceAndReadBack()
        {
            await Call<BrightnessMode>(cb => BrightnessService.Instance.SetModel(new BrightnessMode { AdjustModel = AdjustModel.TIMING }, cb));
            await Call<BrightValue>(cb => BrightnessService.Instance.SetScreenBrightness(new BrightValue(60f), cb));
            await Call<ColorTemperatureData>(cb => ColorTemperatureService.Instance.SetColorTemperature(new ColorTemperatureData { Value = 6500 }, cb));
            // The colour temperature range has no setter here and is seeded directly, so its read
            // checks only how minValue and maxValue are parsed.
            _device.Store("/terminal/core/v1/screen/colortemperature/range", "{\"minValue\":3000,\"maxValue\":10000}");

            // the mode travels as its name
            Assert.Equal("TIMING", (string)_device.RequestsTo("/terminal/core/v1/screen/brightness/mode").Single().Json()["AdjustModel"]);
            Assert.Equal(AdjustModel.TIMING, (await Call<BrightnessMode>(BrightnessService.Instance.GetModel)).Data.AdjustModel);
            // The 60f given to the BrightValue constructor reads back as Ratio.
            Assert.Equal(60f, (await Call<BrightValue>(BrightnessService.Instance.GetScreenBrightness)).Data.Ratio);
            Assert.Equal(6500, (await Call<ColorTemperatureData>(ColorTemperatureService.Instance.GetColorTemperature)).Data.Value);
            var range = (await Call<ColorTemperatureRange>(ColorTemperatureService.Instance.GetColorTemperatureRange)).Data;
            Assert.Equal((3000, 10000), (range.MinValue, range.MaxValue));
        }

        [Fact]
        public void TimedBrightnessIsSentInTimeOrderAndRejectsBadTimesOrLevels()
        {
            // The rows are given out of order, 18:30 before 07:00, and come back sorted as 07:00,
            // 18:30.
            var solution = TimeBrightnessSetVM.BuildSolution(new[]
            {
                new BrightnessCondition { StartTime = "18:30", Brightness = 40 },
                new BrightnessCondition { StartTime = "07:00", Brightness = 100 },
            });

            Assert.Equal(new[] { "07:00", "18:30" }, solution.Conditions.Select(c => c.StartTime));
            // An hour of 25 or a brightness of 101 makes the whole solution null; the bad row is
            // not just dropped.
            Assert.Null(TimeBrightnessSetVM.BuildSolution(new[] { new BrightnessCondition { StartTime = "25:00", Brightness = 50 } }));
            Assert.Null(TimeBrightnessSetVM.BuildSolution(new[] { new BrightnessCondition { StartTime = "08:00", Brightness = 101 } }));
        }

        [Fact]
        public void TheAmbientMappingIsSortedAndNeedsDistinctLevels()
        {
            var solution = BrightnessMappingTableVM.BuildSolution(new[]
            {
                new BrightnessSegment { EnvironmentBrightness = 500, Brightness = 80 },
                new BrightnessSegment { EnvironmentBrightness = 0, Brightness = 20 },
            });

            // Segments given as 500 then 0 come back ordered 0, 500 by ambient level.
            Assert.Equal(new[] { 0, 500 }, solution.SegmentList.Select(s => s.EnvironmentBrightness));
            // An empty table and two segments that share ambient level 10 both give null.
            Assert.Null(BrightnessMappingTableVM.BuildSolution(Array.Empty<BrightnessSegment>()));
            Assert.Null(BrightnessMappingTableVM.BuildSolution(new[]
            {
                new BrightnessSegment { EnvironmentBrightness = 10, Brightness = 20 },
                new BrightnessSegment { EnvironmentBrightness = 10, Brightness = 30 },
            }));
        }

        [Fact]
        public void TimedScreenStatesTravelAsTimeAndOpenOrClose()
        {
            var solution = ScreenStateTimeSetVM.BuildSolution(new[]
            {
                new ScreenStateCondition { Time = "22:00", IsOpen = false },
                new ScreenStateCondition { Time = "06:30", IsOpen = true },
            });

            // Each condition travels as keyed entries for time and status, with status OPEN or
            // CLOSE, sorted so that 06:30 comes before 22:00. ReadConditions turns them back into
            // rows in that order.
            Assert.Equal(new[] { ("06:30", "OPEN"), ("22:00", "CLOSE") }, solution.Conditions.Select(c => ((string)c["time"], (string)c["status"])));
            Assert.Equal(new[] { true, false }, ScreenStateTimeSetVM.ReadConditions(solution).Select(c => c.IsOpen));
            // A time such as 6:3, without two-digit hours and minutes, gives null.
            Assert.Null(ScreenStateTimeSetVM.BuildSolution(new[] { new ScreenStateCondition { Time = "6:3" } }));
        }
    }
}
