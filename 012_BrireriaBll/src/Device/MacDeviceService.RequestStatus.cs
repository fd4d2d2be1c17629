/*
 * Defines the private states that a device-information request can be in, nested inside the
 * partial MacDeviceService class.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using Brireria.Base.Utils;
using SharpPcap;
using SharpPcap.LibPcap;
using PacketDotNet;
using System.Text.Json.Serialization;

using System.Net.NetworkInformation;
using System.Security.Cryptography;

using Config;
using Brireria.Base.Network;



namespace Brireria.Bll.Device
{
    public partial class MacDeviceService
    {

        /// <summary>
        /// 设备信息请求状态
        /// </summary>
        private enum DeviceInfoRequestStatus
        {
            /// <summary>未发送</summary>
            NotSent,
            /// <summary>
            /// None shares the value 0 with NotSent, so the two compare equal, and numbering
            /// carries on after it, which gives WaitingResponse the value 1.
            /// </summary>
            None = NotSent,
            /// <summary>等待响应中</summary>
            WaitingResponse,
            /// <summary>获取成功</summary>
            Success,
            /// <summary>获取失败</summary>
            Failed,
            /// <summary>
            /// Counting on from Failed at 3, these three states take the values 4, 5 and 6.
            /// </summary>
            SettingNetworkInfo,
            QueuedForProcessing,
            QueuedForNetworkProcessing,  // 失败后进入网络重试队列
        }



    }
}
