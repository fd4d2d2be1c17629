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
    /// The device log page's reads for the days, kind, result, source and order chosen on it, and its export, which asks the
    /// device for every alarm and run record of the chosen days, 30 to a page, before writing them to the workbook (the page
    /// itself and the workbook writer load WPF, so they are not run).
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

        [Fact]
        public async Task TheLogIsReadForTheChosenDaysKindResultSourceAndOrder()
        {
            string Days(int ago) => DateTime.Now.AddDays(-ago).ToString("yyyy-MM-dd HH:mm:ss");
            var recovered = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            _device.AlertLogs.Add(new JsonObject { ["currentTime"] = Days(2), ["type"] = 1, ["content"] = "fan", ["alarmRecoverTime"] = recovered });
            _device.AlertLogs.Add(new JsonObject { ["currentTime"] = Days(1), ["type"] = 1, ["content"] = "power", ["alarmRecoverTime"] = 0 });
            _device.AlertLogs.Add(new JsonObject { ["currentTime"] = Days(1), ["type"] = 2, ["content"] = "media", ["alarmRecoverTime"] = 0 });
            _device.AlertLogs.Add(new JsonObject { ["currentTime"] = Days(0), ["type"] = 1, ["content"] = "today", ["alarmRecoverTime"] = 0 });
            _device.AlertLogs.Add(new JsonObject { ["currentTime"] = Days(9), ["type"] = 1, ["content"] = "old", ["alarmRecoverTime"] = 0 });
            _device.RunLogs.Add(new JsonObject { ["currentTime"] = Days(4), ["operateCategory"] = 114, ["operatePlatform"] = 3, ["value"] = "volume 20", ["operateResult"] = 0 });
            _device.RunLogs.Add(new JsonObject { ["currentTime"] = Days(3), ["operateCategory"] = 114, ["operatePlatform"] = 1, ["value"] = "volume 30", ["operateResult"] = 0 });
            _device.RunLogs.Add(new JsonObject { ["currentTime"] = Days(2), ["operateCategory"] = 114, ["operatePlatform"] = 2, ["value"] = "volume 40", ["operateResult"] = 0 });
            _device.RunLogs.Add(new JsonObject { ["currentTime"] = Days(1), ["operateCategory"] = 114, ["operatePlatform"] = 1, ["value"] = "volume 50", ["operateResult"] = 1 });
            _device.RunLogs.Add(new JsonObject { ["currentTime"] = Days(1), ["operateCategory"] = 112, ["operatePlatform"] = 1, ["value"] = "brightness 80", ["operateResult"] = 0 });
            var logs = new DeviceControlRepositories(_device.Model("SN-LOG")).LogRepository;
            // the period chosen on the page: five days ago to yesterday, whole days (as the page sends it)
            var start = new DateTimeOffset(DateTime.Now.AddDays(-5).Date).ToUnixTimeMilliseconds();
            var end = new DateTimeOffset(DateTime.Now.AddDays(-1).Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds();
            AlertRecordQueryRequest Alarms(int? result, string recoverySort = null) => new()
            {
                Page = 1, PageSize = 10, StartTime = start, EndTime = end, OperateCategory = 1, OperateAction = result,
                AlterTimeSort = recoverySort == null ? "ASC" : null, AlterRecoverTimeSort = recoverySort,
            };
            async Task<string[]> ReadAlarms(AlertRecordQueryRequest request) =>
                (await Call<RecordPage<AlertRecordItem>>(cb => logs.GetAlertRecordList(request, cb))).Data.Records.Select(r => r.Content).ToArray();

            // device alarms of the period, oldest first; then only the recovered (2) or the unrecovered (1) ones
            Assert.Equal(new[] { "fan", "power" }, await ReadAlarms(Alarms(null)));
            Assert.Equal(new[] { "fan" }, await ReadAlarms(Alarms(2)));
            Assert.Equal(new[] { "power" }, await ReadAlarms(Alarms(1)));
            // by recovery time, latest first: the recovered one before the unrecovered
            Assert.Equal(new[] { "fan", "power" }, await ReadAlarms(Alarms(null, "DESC")));

            // volume records of the period that completed (0), from the chosen sources, newest first
            var runs = (await Call<RecordPage<RunRecordItem>>(cb => logs.GetRunRecordList(new RunRecordQueryRequest
            {
                Page = 1, PageSize = 10, StartTime = start, EndTime = end, TimeSortOrder = "DESC", OperateCategory = 114, OperateResult = 0, OperatePlatform = new List<int> { 1, 2 },
            }, cb))).Data;
            Assert.Equal(new[] { "volume 40", "volume 30" }, runs.Records.Select(r => r.Value));
        }
    }
}
