using System;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 画布窗口的复制与粘贴：复制时存下窗口（含其组件）的 JSON 快照，之后删除或修改原窗口不影响快照；
    /// 粘贴时由快照生成新窗口：窗口与组件换新 uuid、原生 id 清零，位置换算为像素后向右下偏移，
    /// 超出画布的方向回到 0。
    /// </summary>
    public class WidgetContainerClipboard
    {
        private string _snapshot;

        /// <summary>复制窗口；null 时保留原有内容</summary>
        public void Copy(WidgetContainerData container)
        {
            if (container == null)
            {
                return;
            }

            _snapshot = iJsonConvert.SerializeObject(container);
        }

        /// <summary>
        /// 由快照生成待粘贴的新窗口；没有复制过时为 null
        /// </summary>
        public WidgetContainerData CreatePasteCopy(double programWidth, double programHeight, int offset)
        {
            if (_snapshot == null)
            {
                return null;
            }

            var copy = iJsonConvert.DeserializeObject<WidgetContainerData>(_snapshot);
            copy.Uuid = Guid.NewGuid();
            copy.WinId = IntPtr.Zero;
            foreach (var widget in copy.Contents.Widgets)
            {
                widget.Uuid = Guid.NewGuid();
                widget.widgetId = IntPtr.Zero;
            }

            var layout = copy.Layout;
            layout.ConvertPercentToPixel(programWidth, programHeight);
            // For example, a 960x540 window at (960,540) on a 1920x1080 program would end past both
            // edges after a 10 px shift, so it is pasted at (0,0).
            double x = layout.xNum + offset;
            double y = layout.yNum + offset;
            if (x + layout.widthNum > programWidth)
            {
                x = 0;
            }
            if (y + layout.heightNum > programHeight)
            {
                y = 0;
            }
            layout.Setxyzwh(x.ToString(), y.ToString(), layout.width, layout.height);
            return copy;
        }
    }
}
