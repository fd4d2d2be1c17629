/*
 * Holds the 485 serial port switch as an int under the key value: SERIAL_485_ENABLE is 1 and
 * SERIAL_485_DISABLE is 2. A new instance holds 0, which matches neither.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.Control.Tools.Model
{
    public class Serial485Model : ViewModelBase
    {
        public static readonly int SERIAL_485_ENABLE = 1;

        public static readonly int SERIAL_485_DISABLE = 2;

        /// <summary>
        /// 设置485串口功能是否可用
        /// 1: 开启
        /// 2: 关闭
        /// </summary>
        [JsonProperty("value")]
        public int Value { get; set; }
    }
}
