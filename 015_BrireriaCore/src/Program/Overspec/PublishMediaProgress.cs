/*
 * Maps the rotate and transcode stages' own 0–100 percentages onto one shared progress bar, with
 * rotation filling 0–25 and transcoding 25–100, and pairs each value with its phase in a
 * PublishPreprocessProgress. The Waiting* factories give the fixed starting value of each segment,
 * and Rotating and Transcoding run the matching mapping on every report. MapPublishMediaError
 * overwrites the caller's message with a resource text: a cancel text for Error_TransCodeCancel, a
 * generic transcode-failure text for any other non-default code.
 */
using Brireria.Core.Program.Publish;

namespace Brireria.Core.Program.Overspec
{
    /// <summary>
    /// 发布规格检查媒体预处理的组合式进度（业务页展示），与转码比例无关的统一口径。
    /// 约定：旋转段占统一条 0–25%，转码段占 25–100%（与旧版「预转码 0–25%、转码 25–100%」语义对齐）。
    /// 不依赖 Base.Vplayer，便于单元测试。
    /// </summary>
    internal static class PublishMediaProgress
    {
        public const double RotateUnifiedSpan = 25.0;
        public const double TranscodeUnifiedStart = 25.0;

        /// <summary>
        /// 将旋转链路的「本段内部」百分比映射到统一进度（假定总预处理段当中旋转占 25%）。
        /// </summary>
        public static double MapRotateInternalToUnified(double rotateInternal)
        {
            // Clamping keeps out-of-range reports inside the rotate segment; for example 50 gives
            // 50/100 × 25 = 12.5, and 140 gives 25.
            double t = System.Math.Clamp(rotateInternal, 0.0, 100.0);
            return System.Math.Round(t / 100.0 * RotateUnifiedSpan, 1);
        }

        /// <summary>
        /// 将转码链路的「本段内部」百分比映射到统一进度（占总预处理段 25–100%，共 75 个百分点）。
        /// </summary>
        public static double MapTranscodeInternalToUnified(double transcodeInternal)
        {
            // The transcode share is 100 − 25 = 75 points; for example 40 gives 25 + 0.4 × 75 =
            // 55.0, and 100 gives exactly 100.
            double t = System.Math.Clamp(transcodeInternal, 0.0, 100.0);
            double transcodeSpan = 100.0 - TranscodeUnifiedStart;
            return System.Math.Round(TranscodeUnifiedStart + t / 100.0 * transcodeSpan, 1);
        }

        public static PublishPreprocessProgress WaitingRotate()
            => new(PublishPreprocessPhase.WaitingRotate, 0.0);

        /// <summary>
        /// Starts at 25, the value a finished rotation maps to, so the bar does not jump back
        /// between the two stages.
        /// </summary>
        public static PublishPreprocessProgress WaitingTranscode()
            => new(PublishPreprocessPhase.WaitingTranscode, TranscodeUnifiedStart);

        public static PublishPreprocessProgress Rotating(double rotateInternal)
            => new(PublishPreprocessPhase.Rotating, MapRotateInternalToUnified(rotateInternal));

        public static PublishPreprocessProgress Transcoding(double transcodeInternal)
            => new(PublishPreprocessPhase.Transcoding, MapTranscodeInternalToUnified(transcodeInternal));

        /// <summary>
        /// 将 <see cref="OverspecManager"/> 的枚举码（如 TransCode_Failed）统一改写为业务可读文案。
        /// </summary>
        public static void MapPublishMediaError(OverspecManager.OverSpecCode code, ref string errorMsg)
        {
            // The default enum value leaves errorMsg untouched, so the caller's original text
            // stays.
            if (code == default)
            {
                return;
            }

            errorMsg = code switch
            {
                OverspecManager.OverSpecCode.Error_TransCodeCancel =>
                    Base.Utils.Helper.ResourceDictionaryManager.GetResource(
                        "TaskCenter_Failed_PublishCancel",
                        null),
                _ => Base.Utils.Helper.ResourceDictionaryManager.GetResource(
                    "PublishCheck_Overspec_TransCode_Failed",
                    null)
            };
        }
    }
}
