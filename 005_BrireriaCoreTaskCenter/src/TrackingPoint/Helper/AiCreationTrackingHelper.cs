/*
 * Builds property sets for AI creation tracking events. An open editor registers a provider that
 * supplies the program name. The provider sits in a single shared static slot, so the last
 * SetProgramContext call wins, and ClearProgramContext empties it for every caller.
 */
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Properties;

namespace Brireria.Base.TrackingPoint.Helper
{
    /// <summary>
    /// AI 创作埋点属性。编辑页打开时登记当前节目名称。
    /// </summary>
    public static class AiCreationTrackingHelper
    {
        private static Func<string> _programNameProvider;

        public static void SetProgramContext(Func<string> programNameProvider)
        {
            _programNameProvider = programNameProvider;
        }

        public static void ClearProgramContext()
        {
            _programNameProvider = null;
        }

        public static CloudAiCreationProperties CreateProperties(string programName, string value)
        {
            // A null name or value becomes an empty string, so properties built here never carry
            // null.
            return new CloudAiCreationProperties { ProgramName = programName ?? string.Empty, Value = value ?? string.Empty };
        }

        /// <summary>
        /// With useProgramContext, an empty name is taken from the registered program. Any
        /// failure is logged and yields null.
        /// </summary>
        public static CloudAiCreationProperties TryCreateProperties(string programName, string value, bool useProgramContext)
        {
            try
            {
                if (string.IsNullOrEmpty(programName) && useProgramContext)
                {
                    // With no provider registered, programName stays null and CreateProperties
                    // turns it into an empty string. If the provider throws, the catch below logs
                    // the exception and the method returns null.
                    programName = _programNameProvider?.Invoke();
                }

                return CreateProperties(programName, value);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.GLogTrackingPoint, "AI 创作埋点属性生成失败", ex);
                return null;
            }
        }
    }
}
