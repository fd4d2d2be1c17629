/*
 * Adapts the manager's ref-based error message to an out parameter for its callers.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Publish;

namespace Brireria.Core.Program.Overspec
{
    /// <summary>
    /// 发布调用的超规格视频转换形式：错误信息以 out 返回（Publish 以 OsReturnType 比较返回码）
    /// </summary>
    public static class OverspecManagerExtensions
    {
        public static OverspecManager.OverSpecCode VideoTranscodingProtocolConversion(this OverspecManager overspecManager,
            List<PlayListData> playListDatas, DeviceModel deviceModel, CancellationTokenSource cancelToken,
            PublishPreprocessCallback progressCallback, out string errorMsg)
        {
            // An out parameter must be assigned before it is passed by ref; starting empty also
            // leaves an empty message if the call writes none.
            errorMsg = string.Empty;
            return overspecManager.VideoTranscodingProtocolConversion(playListDatas, deviceModel, cancelToken, progressCallback, ref errorMsg);
        }
    }
}
