using System.Runtime.CompilerServices;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.UI.Program.ViewModel.RightProperty.Text
{
    public abstract partial class TextPropertyBaseViewModel
    {
        /// <summary>
        /// 静止播放时用户设置的播放时长，按组件的显示方式对象记住；切到滚动/翻页时保存，切回静止时恢复
        /// </summary>
        private static readonly ConditionalWeakTable<DisplayStyle, StrongBox<long>> StaticPlayDurations = new();

        /// <summary>
        /// 面板标题中的序号：选中组件在窗口同类组件（单行、多行分开计）中的位置，从 1 起；找不到时为 0
        /// </summary>
        private int GetWidgetIndex()
        {
            return (GetCurrentTypeWidgets()?.ToList().IndexOf(SelectWidget) ?? -1) + 1;
        }

        /// <summary>
        /// 加载组件时，静止播放的组件记下当前播放时长
        /// </summary>
        private static void InitStaticPlayDuration(WidgetData widget, bool isStatic, DisplayStyle displayStyle)
        {
            if (isStatic)
            {
                SaveStaticPlayDuration(widget, displayStyle);
            }
        }

        /// <summary>
        /// 记下组件的静止播放时长（大于 0 时）
        /// </summary>
        private static void SaveStaticPlayDuration(WidgetData widget, DisplayStyle displayStyle)
        {
            if (widget == null || displayStyle == null || widget.Duration <= 0)
            {
                return;
            }
            StaticPlayDurations.AddOrUpdate(displayStyle, new StrongBox<long>(widget.Duration));
        }

        /// <summary>
        /// 切回静止播放：恢复记下的播放时长并交给 applied（刷新预览）；没有记录时不变
        /// </summary>
        private static void RestoreStaticPlayDuration(WidgetData widget, DisplayStyle displayStyle, Action<long> applied)
        {
            if (widget == null || displayStyle == null || !StaticPlayDurations.TryGetValue(displayStyle, out var duration))
            {
                return;
            }
            widget.Duration = duration.Value;
            applied?.Invoke(duration.Value);
        }
    }
}
