/*
 * Sends MediaTypeManager tracking events for program editing. The operation's member name is the
 * event, and the properties hold programName, pageName and value. An open editor registers
 * providers for both names. An empty argument falls back to its provider, and to an empty string
 * when no provider is set.
 */
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.Base.TrackingPoint.Helper
{
    /// <summary>
    /// 节目编辑（媒体）操作埋点。编辑页打开时登记当前节目与页面，名称为空时取自登记的上下文。
    /// </summary>
    public static class ProgramEditTrackingHelper
    {
        private static Func<string> _programNameProvider;
        private static Func<string> _pageNameProvider;

        public static void SetProgramContext(Func<string> programNameProvider, Func<string> pageNameProvider)
        {
            _programNameProvider = programNameProvider;
            _pageNameProvider = pageNameProvider;
        }

        public static void ClearProgramContext()
        {
            _programNameProvider = null;
            _pageNameProvider = null;
        }

        public static bool Track(MediaTypeManagerOperationType operationType, string programName, string pageName, string value = "")
        {
            // The providers are read only inside the callback passed to TryTrack, and the method
            // returns TryTrack's result.
            return TrackingPointManager.Instance.TryTrack("MediaTypeManager", operationType.ToString(), () =>
            {
                var properties = new BaseTrackingProperties();
                // Null and "" both fall back to the provider. The final ?? covers a missing
                // provider and one that returns null.
                properties.Values["programName"] = string.IsNullOrEmpty(programName) ? _programNameProvider?.Invoke() ?? string.Empty : programName;
                properties.Values["pageName"] = string.IsNullOrEmpty(pageName) ? _pageNameProvider?.Invoke() ?? string.Empty : pageName;
                properties.Values["value"] = value;
                return properties;
            });
        }
    }
}
