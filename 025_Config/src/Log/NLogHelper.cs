using System.Runtime.CompilerServices;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Brireria.Base.Log
{
    /// <summary>
    /// 日志帮助类：按天写入日志目录下的文件，每行带级别与模块名
    /// </summary>
    public static class NLogHelper
    {
        /// <summary>
        /// The same name creates the file target and later finds it in UpdateLogPath, so both uses
        /// must match.
        /// </summary>
        private const string FileTargetName = "logfile";

        /// <summary>
        /// Single logger shared by all modules; the module is told apart per event, not by logger
        /// name.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger("Brireria");

        /// <summary>
        /// 日志初始化，写入 logFolder 下按日期命名的文件
        /// </summary>
        public static void Init(string logFolder)
        {
            // Builds a fresh configuration; assigning it below replaces any earlier configuration
            // entirely.
            var config = new LoggingConfiguration();
            // The ${shortdate} renderer in the file name gives one file per calendar day. The
            // layout reads the module and caller properties set in Write and appends the full
            // exception text on a new line only when an exception is attached.
            var fileTarget = new FileTarget(FileTargetName)
            {
                FileName = Path.Combine(logFolder, "${shortdate}.log"),
                Layout = "${longdate}|${level:uppercase=true}|${event-properties:item=module}|${message}|${event-properties:item=caller}${onexception:${newline}${exception:format=tostring}}",
                Encoding = System.Text.Encoding.UTF8,
                KeepFileOpen = false
            };
            // Covers Debug through Fatal, so Trace events are not written.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);
            // Assigning Configuration applies the new rules to existing and future loggers.
            LogManager.Configuration = config;
        }

        /// <summary>
        /// 日志目录变化后，改写文件目标的路径
        /// </summary>
        public static void UpdateLogPath(string logFolder)
        {
            // Only the target named FileTargetName is changed, so the rest of the active
            // configuration stays as it is.
            if (LogManager.Configuration?.FindTargetByName(FileTargetName) is FileTarget fileTarget)
            {
                fileTarget.FileName = Path.Combine(logFolder, "${shortdate}.log");
                // Re-applies the configuration to loggers already created, so the new path takes
                // effect.
                LogManager.ReconfigExistingLoggers();
            }
            else
            {
                // Runs when there is no configuration or no file target with that name, for
                // example before Init; it rebuilds everything from scratch.
                Init(logFolder);
            }
        }

        /// <summary>
        /// The compiler fills memberName and sourceLineNumber at the call site, and Write turns
        /// them into the caller text.
        /// </summary>
        public static void LogDebug(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Debug, LogModuleType.Default, msg, null, memberName, sourceLineNumber);
        /// <summary>
        /// There are no caller attributes here, so the caller column reads ":0".
        /// </summary>
        public static void LogDebug(string msg, Exception ex) => Write(LogLevel.Debug, LogModuleType.Default, msg, ex, "", 0);
        public static void LogDebug(LogModuleType module, string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Debug, module, msg, null, memberName, sourceLineNumber);
        public static void LogDebug(LogModuleType module, string msg, Exception ex) => Write(LogLevel.Debug, module, msg, ex, "", 0);
        /// <summary>
        /// Lets a caller pass on a member name captured elsewhere together with an exception.
        /// </summary>
        public static void LogDebug(LogModuleType module, string msg, Exception ex, string memberName, string sourceFilePath = "", int sourceLineNumber = 0) => Write(LogLevel.Debug, module, msg, ex, memberName, sourceLineNumber);

        public static void LogInfo(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Info, LogModuleType.Default, msg, null, memberName, sourceLineNumber);
        public static void LogInfo(string msg, Exception ex) => Write(LogLevel.Info, LogModuleType.Default, msg, ex, "", 0);
        /// <summary>
        /// Takes the module after the message, unlike the overload below; both reach the same Write
        /// call.
        /// </summary>
        public static void LogInfo(string msg, LogModuleType moduleType, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Info, moduleType, msg, null, memberName, sourceLineNumber);
        public static void LogInfo(LogModuleType module, string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Info, module, msg, null, memberName, sourceLineNumber);
        public static void LogInfo(LogModuleType module, string msg, Exception ex) => Write(LogLevel.Info, module, msg, ex, "", 0);
        public static void LogInfo(LogModuleType module, string msg, Exception ex, string memberName, string sourceFilePath = "", int sourceLineNumber = 0) => Write(LogLevel.Info, module, msg, ex, memberName, sourceLineNumber);

        public static void LogWarn(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Warn, LogModuleType.Default, msg, null, memberName, sourceLineNumber);
        public static void LogWarn(string msg, Exception ex) => Write(LogLevel.Warn, LogModuleType.Default, msg, ex, "", 0);
        public static void LogWarn(LogModuleType module, string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Warn, module, msg, null, memberName, sourceLineNumber);
        public static void LogWarn(LogModuleType module, string msg, Exception ex) => Write(LogLevel.Warn, module, msg, ex, "", 0);
        public static void LogWarn(LogModuleType module, string msg, Exception ex, string memberName, string sourceFilePath = "", int sourceLineNumber = 0) => Write(LogLevel.Warn, module, msg, ex, memberName, sourceLineNumber);


        /// <summary>
        /// Unlike the other levels, the default-module Error overload makes the exception optional,
        /// so one method covers both cases and still captures caller info.
        /// </summary>
        public static void LogError(string msg, Exception ex = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Error, LogModuleType.Default, msg, ex, memberName, sourceLineNumber);
        public static void LogError(string msg, LogModuleType moduleType, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) => Write(LogLevel.Error, moduleType, msg, null, memberName, sourceLineNumber);
        /// <summary>exceptionMessage, when given, is appended to the message (for callers that hold only the text).</summary>
        public static void LogError(LogModuleType module, string msg, Exception ex = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0, string exceptionMessage = null) => Write(LogLevel.Error, module, exceptionMessage == null ? msg : msg + " " + exceptionMessage, ex, memberName, sourceLineNumber);

        /// <summary>
        /// Builds the event by hand so per-event properties can be attached; it reuses the logger's
        /// name so the configured rules match it.
        /// </summary>
        private static void Write(LogLevel level, LogModuleType module, string msg, Exception ex, string memberName, int sourceLineNumber)
        {
            var logEvent = LogEventInfo.Create(level, _logger.Name, ex, null, msg);
            // Stores the enum value itself, which the layout renders as text, e.g. Default.
            logEvent.Properties["module"] = module;
            logEvent.Properties["caller"] = $"{memberName}:{sourceLineNumber}";
            _logger.Log(logEvent);
        }
    }
}
