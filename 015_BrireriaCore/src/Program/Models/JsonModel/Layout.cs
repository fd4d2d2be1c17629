/*
 * Holds a window's position and size as strings that may be pixels or percentages, and parses them
 * into numbers on demand. Setting any of the four strings reports the new number to CallBack,
 * truncated to an int, with unparsable text reported as 0. ConvertPercentToPixel turns percentages
 * into pixel strings for a given canvas, and RefreshMax works out the editing limits from the
 * canvas size and the parsed numbers.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 布局：x/y/width/height 为字符串，可为像素（"480"）或百分比（"25%"）
    /// </summary>
    public class Layout
    {
        /// <summary>
        /// The callback receives the parsed number, not pixels: x = "25%" reports 25, and x =
        /// "12.7" reports 12.
        /// </summary>
        public string x { get => _x; set { _x = value; CallBack?.Invoke("X", ToInt(xNum)); } }
        private string _x;

        public string y { get => _y; set { _y = value; CallBack?.Invoke("Y", ToInt(yNum)); } }
        private string _y;

        public string width { get => _width; set { _width = value; CallBack?.Invoke("W", ToInt(widthNum)); } }
        private string _width;

        public string height { get => _height; set { _height = value; CallBack?.Invoke("H", ToInt(heightNum)); } }
        private string _height;

        /// <summary>
        /// 编辑器回调：x/y/width/height 改变时以 "X"/"Y"/"W"/"H" 与新数值通知
        /// </summary>
        [JsonIgnore]
        public Action<string, int> CallBack { get; set; }

        /// <summary>
        /// 布局所在画布（节目）宽度
        /// </summary>
        public double screenWidth { get; set; }

        /// <summary>
        /// 布局所在画布（节目）高度
        /// </summary>
        public double screenHeight { get; set; }

        /// <summary>
        /// 编辑时 x 的上限（画布宽 - 宽度）
        /// </summary>
        public int XMax { get; set; }

        public int YMax { get; set; }

        /// <summary>
        /// 编辑时宽度的上限（画布宽 - x）
        /// </summary>
        public int WMax { get; set; }

        public int HMax { get; set; }

        /// <summary>
        /// x 的数值（百分比布局为百分数，像素布局为像素）；无法解析为 NaN
        /// </summary>
        [JsonIgnore]
        public double xNum => ParseNum(x);

        [JsonIgnore]
        public double yNum => ParseNum(y);

        [JsonIgnore]
        public double widthNum => ParseNum(width);

        [JsonIgnore]
        public double heightNum => ParseNum(height);

        /// <summary>
        /// Assigns x, y, width and height in that order, so CallBack fires four times in that
        /// order, and each call sees the earlier fields already updated.
        /// </summary>
        public void Setxyzwh(string x, string y, string width, string height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// 百分比布局换算为像素（四舍五入到整数），画布尺寸改为给定值；像素值与空值保持不变
        /// </summary>
        public void ConvertPercentToPixel(double screenWidth, double screenHeight)
        {
            // Each assignment fires CallBack, and the canvas size fields are updated only after
            // all four. Example: x = "25%" on a 1920 canvas becomes "480"; Math.Round uses
            // banker's rounding, so 12.5 becomes "12".
            x = PercentToPixel(x, screenWidth);
            y = PercentToPixel(y, screenHeight);
            width = PercentToPixel(width, screenWidth);
            height = PercentToPixel(height, screenHeight);
            this.screenWidth = screenWidth;
            this.screenHeight = screenHeight;
        }

        /// <summary>
        /// 按画布尺寸与当前位置、大小刷新编辑上限
        /// </summary>
        public void RefreshMax()
        {
            // Uses the raw parsed numbers, which are pixels only when the strings are pixels.
            // Example: with a 1920 canvas and width "480", XMax is 1440; a width larger than the
            // canvas gives a negative limit.
            XMax = ToMax(screenWidth - widthNum);
            YMax = ToMax(screenHeight - heightNum);
            WMax = ToMax(screenWidth - xNum);
            HMax = ToMax(screenHeight - yNum);
        }

        private static int ToMax(double value)
        {
            // NaN becomes 0; other values round up, and Convert.ToInt32 throws OverflowException
            // for values outside the int range.
            return double.IsNaN(value) ? 0 : System.Convert.ToInt32(Math.Ceiling(value));
        }

        private static int ToInt(double value)
        {
            return double.IsNaN(value) ? 0 : (int)value;
        }

        private static string PercentToPixel(string value, double screenSize)
        {
            if (value == null || !value.Contains('%'))
            {
                return value;
            }
            double percent = ParseNum(value);
            // A percentage that cannot be parsed, such as "abc%", is returned unchanged.
            return double.IsNaN(percent) ? value : Math.Round(percent * screenSize / 100).ToString();
        }

        private static double ParseNum(string value)
        {
            if (value == null)
            {
                return double.NaN;
            }
            // Strips every % and px and then parses with the current culture, so "480px" gives 480
            // and "25 %" gives 25.
            return double.TryParse(value.Replace("%", "").Replace("px", "").Trim(), out double num) ? num : double.NaN;
        }
    }
}
