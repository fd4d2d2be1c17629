using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace Program.Tests.TaskCenter
{
    /// <summary>
    /// The log configuration is process-wide, so these tests run alone.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class TrackingLogCollection
    {
        public const string Name = "TrackingLog";
    }

    [Collection(TrackingLogCollection.Name)]
    public class TrackingPointTests : IDisposable
    {
        private readonly LoggingConfiguration _previous = LogManager.Configuration;
        private readonly MemoryTarget _log = new() { Layout = "${level}|${event-properties:item=module}|${message}" };

        public TrackingPointTests()
        {
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(_log);
            LogManager.Configuration = config;
        }

        public void Dispose() => LogManager.Configuration = _previous;

        [Fact]
        public void ATrackedEventGoesToTheTrackingLogWithItsOperationAndProperties()
        {
            var tracked = TrackingPointManager.Instance.TryTrackSuperProgram(
                SuperProgramOperationType.SuperProgram_BatchPublishSched,
                () => TrackingPointBuilder.BuildBatchPublishScheduleProperties(
                    OperationTypeConverter.ToTerminalTypeString(TerminalType.P), "SN1,SN2", "Morning", false, "timeout"));

            Assert.True(tracked);
            var line = Assert.Single(_log.Logs);
            Assert.StartsWith("Info|" + LogModuleType.GLogTrackingPoint + "|", line);
            Assert.Contains("\"Event\":\"SuperProgram\",\"OperationType\":\"SuperProgram_BatchPublishSched\"", line);
            Assert.Contains("\"terminalType\":\"P\",\"snList\":\"SN1,SN2\",\"scheduleName\":\"Morning\",\"success\":false,\"reason\":\"timeout\"", line);
        }

        [Fact]
        public void AFailingPropertiesFactoryIsLoggedAndReportedNotThrown()
        {
            Func<BaseTrackingProperties> failing = () => throw new InvalidOperationException("no device");

            Assert.False(TrackingPointManager.Instance.TryTrackSettings(SettingsOperationType.LogUpload, failing));

            var line = Assert.Single(_log.Logs);
            Assert.StartsWith("Error|" + LogModuleType.GLogTrackingPoint + "|", line);
            Assert.Contains("operationType=LogUpload", line);
        }
    }
}
