/*
 * Scroll effect settings whose setters go through SetProperty for change notification. Every
 * property has an explicit camelCase JSON name except MoveType, which serialises under its C#
 * name.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 滚动效果
    /// </summary>
    public class ScrollEffect : ViewModelBase
    {
        public MoveType MoveType { get => _moveType; set => SetProperty(ref _moveType, value); }
        private MoveType _moveType;

        /// <summary>
        /// 速度：SpeedByPixelEnable 为 true 时为像素速度，否则为档位
        /// </summary>
        [JsonProperty("speed")]
        public int Speed { get => _speed; set => SetProperty(ref _speed, value); }
        private int _speed;

        /// <summary>
        /// 速度按像素计
        /// </summary>
        [JsonProperty("speedByPixelEnable")]
        public bool SpeedByPixelEnable { get => _speedByPixelEnable; set => SetProperty(ref _speedByPixelEnable, value); }
        private bool _speedByPixelEnable;

        /// <summary>
        /// 首尾相接
        /// </summary>
        [JsonProperty("isHeadTail")]
        public bool IsHeadTail { get => _isHeadTail; set => SetProperty(ref _isHeadTail, value); }
        private bool _isHeadTail;

        /// <summary>
        /// 首尾间距
        /// </summary>
        [JsonProperty("headTailSpacing")]
        public string HeadTailSpacing { get => _headTailSpacing; set => SetProperty(ref _headTailSpacing, value); }
        private string _headTailSpacing;
    }
}
