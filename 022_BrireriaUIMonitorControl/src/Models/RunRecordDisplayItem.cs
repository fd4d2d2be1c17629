/*
 * Wraps one device run record for the operation log grid and turns its numeric category, platform
 * and result codes into text from the language resources. The text is looked up again on every
 * property read. After a language switch, InvalidateLocalizedDisplay only has to raise change
 * notifications for the three translated properties, and the bound cells read them again.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.Log.Model;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 操作日志列表中的一行：设备的运行记录及其按当前语言显示的类型、来源与结果
    /// </summary>
    public class RunRecordDisplayItem : ViewModelBase
    {
        private readonly RunRecordItem _record;

        public RunRecordDisplayItem(RunRecordItem record)
        {
            _record = record;
        }

        public string CurrentTime => _record.CurrentTime;

        /// <summary>
        /// 执行内容
        /// </summary>
        public string Value => _record.Value;

        /// <summary>
        /// 执行类型：100–111 为 RunRecord_Type_{n}，112 亮度、113 色温、114 音量，其余显示数字
        /// </summary>
        public string Type => _record.OperateCategory switch
        {
            >= 100 and <= 111 => $"RunRecord_Type_{_record.OperateCategory}".GetResource(),
            112 => ResourceKey.RunRecord_Type_Brightness.GetResource(),
            113 => ResourceKey.RunRecord_Type_ColorTemp.GetResource(),
            114 => ResourceKey.RunRecord_Type_Volume.GetResource(),
            _ => _record.OperateCategory.ToString(),
        };

        /// <summary>
        /// 操作来源
        /// </summary>
        public string OperatorSource => PlatformText(_record.OperatePlatform);

        /// <summary>
        /// 结果：0 完成，1 失败
        /// </summary>
        public string Result => _record.OperateResult switch
        {
            0 => ResourceKey.TaskCenter_Completed.GetResource(),
            1 => ResourceKey.TaskCenter_Failed.GetResource(),
            _ => string.Empty,
        };

        /// <summary>
        /// 来源平台的显示文本（RunRecord_Platform_{n}，没有时为数字）
        /// </summary>
        public static string PlatformText(int platform)
        {
            // The key is built from the number, for example platform 2 looks up
            // RunRecord_Platform_2. OperatorSources uses this same method to label its filter
            // entries.
            return $"RunRecord_Platform_{platform}".GetResource(platform.ToString());
        }

        /// <summary>
        /// 切换语言后通知显示文本刷新
        /// </summary>
        public void InvalidateLocalizedDisplay()
        {
            // Only these three properties go through resources; CurrentTime and Value are raw
            // record text and need no refresh.
            RaisePropertyChanged(nameof(Type));
            RaisePropertyChanged(nameof(OperatorSource));
            RaisePropertyChanged(nameof(Result));
        }
    }
}
