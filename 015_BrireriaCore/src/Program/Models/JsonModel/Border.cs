/*
 * Visual frame of a window plus the settings that travel with it: a scroll effect, the
 * aspect-ratio lock and the background music list. Colors, thickness and corner radius are kept as
 * strings, and every property is set through SetProperty. Effects, AspectRatio and AudioListData
 * start as new instances, so a newly created Border carries an empty music list rather than null.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 边框（含背景音乐列表与宽高比设置）。Style：0 无边框，1–5 普通边框，更大值为图形边框，102 为自定义图片边框
    /// </summary>
    public class Border : ViewModelBase
    {
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        private string _name;

        public int Style { get => _style; set => SetProperty(ref _style, value); }
        /// <summary>
        /// Nothing here checks Style, so out-of-range numbers are kept as given.
        /// </summary>
        private int _style;

        /// <summary>
        /// 下发前原样保留的 Style
        /// </summary>
        public int StyleForExpress { get => _styleForExpress; set => SetProperty(ref _styleForExpress, value); }
        private int _styleForExpress;

        /// <summary>
        /// Width is an int held apart from the string BorderThickness; neither is derived from the
        /// other in this class.
        /// </summary>
        public int Width { get => _width; set => SetProperty(ref _width, value); }
        private int _width;

        public string ForegroundColor { get => _foregroundColor; set => SetProperty(ref _foregroundColor, value); }
        private string _foregroundColor;

        public string BackgroundColor { get => _backgroundColor; set => SetProperty(ref _backgroundColor, value); }
        private string _backgroundColor;

        /// <summary>
        /// 如 "0px,0px,0px,0px"
        /// </summary>
        public string BorderThickness { get => _borderThickness; set => SetProperty(ref _borderThickness, value); }
        private string _borderThickness;

        public string CornerRadius { get => _cornerRadius; set => SetProperty(ref _cornerRadius, value); }
        private string _cornerRadius;

        /// <summary>
        /// 图形边框图片（本地路径，下发时为 md5 + 后缀）
        /// </summary>
        public string BorderSource { get => _borderSource; set => SetProperty(ref _borderSource, value); }
        /// <summary>
        /// Keep this and OriginalBorderSource in step when the image changes, since both describe
        /// the same picture.
        /// </summary>
        private string _borderSource;

        /// <summary>
        /// 图形边框图片的本地路径
        /// </summary>
        public string OriginalBorderSource { get => _originalBorderSource; set => SetProperty(ref _originalBorderSource, value); }
        private string _originalBorderSource;

        public ScrollEffect Effects { get => _effects; set => SetProperty(ref _effects, value); }
        private ScrollEffect _effects = new ScrollEffect();

        public AspectRatio AspectRatio { get => _aspectRatio; set => SetProperty(ref _aspectRatio, value); }
        private AspectRatio _aspectRatio = new AspectRatio();

        /// <summary>
        /// 背景音乐列表
        /// </summary>
        public AudioListData AudioListData { get => _audioListData; set => SetProperty(ref _audioListData, value); }
        private AudioListData _audioListData = new AudioListData();
    }
}
