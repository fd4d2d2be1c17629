using System.Text.Json.Nodes;
using brireria.Core.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Log.Model;
using Device.Standin;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.UIMonitorControl.Home
{
    /// <summary>
    /// The device log page's export: it asks the device for every alarm and run record of the chosen days, 30 to a
    /// page, before writing them to the workbook (the page itself and the workbook writer load WPF, so they are not run).
    /// </summary>
    public class DeviceLogTests : IDisposable
    {
        private const string AlertList = "/terminal/core/v1/log/alert/list";

        private readonly DeviceStandin _device = new("SN-LOG");

        public void Dispose() => _device.Dispose();

        private static string Minutes(int ago) => DateTime.Now.AddMinutes(-ago).ToString("yyyy-MM-dd HH:mm:ss");

        [Fact]
        public async Task TheExportGetsEveryRecordOfTheDaysPageByPage()
        {
            for (var i = 0; i < 40; i++)
            {
                _device.AlertLogs.Add(new JsonObject { ["currentTime"] = Minutes(i), ["type"] = 1, ["content"] = $"alarm {i}", ["alarmRecoverTime"] = 0 });
            }

            _device.AlertLogs.Add(new JsonObject { ["currentTime"] = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss"), ["type"] = 1, ["content"] = "old" });
            _device.RunLogs.Add(new JsonObject { ["currentTime"] = Minutes(5), ["operateCategory"] = 114, ["operatePlatform"] = 1, ["value"] = "volume 30", ["operateResult"] = 0 });
            _device.RunLogs.Add(new JsonObject { ["currentTime"] = Minutes(6), ["operateCategory"] = 112, ["operatePlatform"] = 1, ["value"] = "brightness 80", ["operateResult"] = 1 });
            var logs = new DeviceControlRepositories(_device.Model("SN-LOG")).LogRepository;
            // the page's default range: today and the six days before, whole days
            var start = new DateTimeOffset(DateTime.Now.AddDays(-6).Date).ToUnixTimeMilliseconds();
            var end = new DateTimeOffset(DateTime.Now.Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds();
            AlertRecordQueryRequest Alarms(int page) => new() { Page = page, PageSize = 30, StartTime = start, EndTime = end, AlterTimeSort = "DESC" };

            var first = (await Call<RecordPage<AlertRecordItem>>(cb => logs.GetAlertRecordList(Alarms(1), cb))).Data;
            var second = (await Call<RecordPage<AlertRecordItem>>(cb => logs.GetAlertRecordList(Alarms(2), cb))).Data;
            var runs = (await Call<RecordPage<RunRecordItem>>(cb => logs.GetRunRecordList(
                new RunRecordQueryRequest { Page = 1, PageSize = 30, StartTime = start, EndTime = end, OperateCategory = 114 }, cb))).Data;

            Assert.Equal((40, 30, 10), (first.TotalCount, first.Records.Count, second.Records.Count));
            Assert.Equal("alarm 0", first.Records[0].Content);
            Assert.DoesNotContain(first.Records.Concat(second.Records), r => r.Content == "old");
            Assert.Equal("volume 30", runs.Records.Single().Value);
            // a sort the page leaves unset is not sent
            Assert.Null(_device.RequestsTo(AlertList)[0].Json()["alterRecoverTimeSort"]);
        }
    }
}
