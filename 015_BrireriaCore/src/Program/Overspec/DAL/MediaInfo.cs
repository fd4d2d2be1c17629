/*
 * A media record exchanged with the over-spec library. The first group of properties has explicit
 * JSON names. MediaId, MediaPath, mediaExtend, mediaReserve and overSpecErrorCode have none and
 * serialise under their C# names, so their exact casing is part of the stored format.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Program.Overspec.DAL
{
    /// <summary>
    /// 超规格媒体库（CBB）读写的一条媒体信息：探测结果、裁决结果中的超规格项、拆分检查的请求与结果。
    /// 尺寸、帧率、码率为文本，与转码请求（Model.Data.MediaInfo）同名字段一致。
    /// </summary>
    public class MediaInfo
    {
        /// <summary>
        /// Width and height are strings, so any numeric comparison must parse them first.
        /// </summary>
        [JsonProperty("width")]
        public string Width { get; set; }

        [JsonProperty("height")]
        public string Height { get; set; }

        /// <summary>
        /// 帧率
        /// </summary>
        [JsonProperty("FPS")]
        public string FramesPerSecond { get; set; }

        /// <summary>
        /// 码率
        /// </summary>
        [JsonProperty("byteRate")]
        public string ByteRate { get; set; }

        /// <summary>
        /// 编码格式
        /// </summary>
        [JsonProperty("codec")]
        public string Codec { get; set; }

        /// <summary>
        /// 文件后缀名（不含点）
        /// </summary>
        [JsonProperty("postfix")]
        public string Postfix { get; set; }

        [JsonProperty("isVFR")]
        public bool IsVFR { get; set; }

        [JsonProperty("chromaSubsampling")]
        public string ChromaSubsampling { get; set; }

        /// <summary>
        /// A plain int, so a missing key reads as 0.
        /// </summary>
        [JsonProperty("bitDepth")]
        public int BitDepth { get; set; }

        [JsonProperty("isHdr")]
        public bool IsHdr { get; set; }

        /// <summary>
        /// Defaults to an empty string rather than null, unlike the other text fields here.
        /// </summary>
        [JsonProperty("audioCodec")]
        public string AudioCodec { get; set; } = string.Empty;

        /// <summary>
        /// 素材编号（同一次判定内递增）
        /// </summary>
        public int MediaId { get; set; }

        /// <summary>
        /// 素材路径（拆分检查时为 md5 文件名）
        /// </summary>
        public string MediaPath { get; set; }

        /// <summary>
        /// 扩展字段：素材所在组件的 Uuid
        /// </summary>
        public string mediaExtend { get; set; }

        /// <summary>
        /// 保留字段：组件名称
        /// </summary>
        public string mediaReserve { get; set; }

        /// <summary>
        /// 超规格错误码（裁决结果中的超规格项带出）
        /// </summary>
        public List<int> overSpecErrorCode { get; set; }
    }
}
