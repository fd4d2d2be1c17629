/*
 * Translates the errType string of a device abnormal report into a MediaTypeEnum through a fixed,
 * case-insensitive table.
 */
using Brireria.Core.Program.Models.Enums;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 设备异常上报中的素材类型（errType）到 MediaTypeEnum，与异常码对应的素材类型一致
    /// </summary>
    public static class ProgramAbnormalMediaTypeMapper
    {
        /// <summary>
        /// Because the comparer ignores case, "video" and "VIDEO" both map to VIDEO.
        /// </summary>
        private static readonly Dictionary<string, MediaTypeEnum> Map = new Dictionary<string, MediaTypeEnum>(StringComparer.OrdinalIgnoreCase)
        {
            { "HDMI_IN", MediaTypeEnum.HDMI },
            { "BIG_DATA", MediaTypeEnum.DATABASE },
            { "STREAM_VIDEO", MediaTypeEnum.STREAM_VIDEO },
            { "HTML", MediaTypeEnum.HTML },
            { "WEATHER", MediaTypeEnum.SIMPLE_WEATHER },
            { "VIDEO", MediaTypeEnum.VIDEO },
            { "RSS", MediaTypeEnum.SIMPLE_RSS },
        };

        public static bool TryMap(string errType, out MediaTypeEnum mediaType)
        {
            mediaType = MediaTypeEnum.None;
            // For null or empty input it returns false and leaves mediaType as None. For an
            // unlisted type it returns false and mediaType holds the enum's default value. For
            // example, "rss" returns true and gives SIMPLE_RSS.
            return !string.IsNullOrEmpty(errType) && Map.TryGetValue(errType, out mediaType);
        }
    }
}
