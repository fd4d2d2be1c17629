/*
 * Holds the AI beautify services as process-wide static properties that only this assembly can
 * set; each one is null until it is assigned.
 */
using Brireria.Bll.Interface.AiBeautify;

namespace Brireria.Bll.Impl.AiBeautify
{
    public static class AiBeautifyServices
    {
        public static IAiBeautifyEditorAssetService EditorAssets { get; internal set; } = null!;
        public static IAiBeautifyPageQueryService PageQuery { get; internal set; } = null!;
        public static IAiBeautifyPageCommandService PageCommand { get; internal set; } = null!;
        public static IAiBeautifyTaskService Task { get; internal set; } = null!;
        public static IAiBeautifyStyleQueryService StyleQuery { get; internal set; } = null!;
        public static IAiStatusFeedService? AiStatusFeed { get; internal set; }
        public static AiBeautifyMaterializeService Materialize { get; internal set; } = null!;

        /// <summary>
        /// This checks only three of the services, so EditorAssets, StyleQuery or Materialize may
        /// still be null when it returns true.
        /// </summary>
        public static bool IsInitialized => PageQuery != null && PageCommand != null && Task != null;
    }
}
