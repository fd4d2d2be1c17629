/*
 * Reads a widget's metadata, chosen by its Type string, either to collect font family names or to
 * recompute clock GMT offsets. GetFontsByWidget appends to the caller's list without clearing or
 * de-duplicating it, so one list can gather names across many widgets and may hold repeats.
 * Picture groups whose OriginalType is colorful text or arch text take the same metadata path as
 * those widget types. Every branch logs and returns when GetMetadata yields null.
 * SummerTimeConversion handles only analog and digital clocks and writes the new offset onto the
 * metadata object that GetMetadata returns.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.AnalogClockMedia;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.CountdownMedia;
using Brireria.Core.Program.Models.JsonModel.DigitalClockMedia;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.RSS;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.Core.Program.Models.JsonModel.TimerMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using System.Linq;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 增补需要用户手动安装的字体列表
///     ColorfulTextMediaInfo类(彩色文字、表格分组格式设置、彩色文字推送格式设置、高级文字设计器)
///     RichTextInfo类(艺术字)
///     TableInfo类(表格)
///     WeatherMediaInfo类(天气)
///     AnalogClock类(指针时间)
///     DigitalClock类(电子时间)
///     RealTimeMediaInfo类(实时温湿度)
///     TimerMedia类(正数计时)
///     Countdown类(倒数计时)
///     RssMediaInfo类(简单RSS信息)
/// </summary>
public static class WidgetHelper
{
    #region 获控件多层设计器素材列表字体名称
    /// <summary>
    /// 获控件字体名称
    /// </summary>
	public static void GetFontsByWidget(List<string> fontFamilyList, WidgetData WidgetItem)
    {
        // Type is compared against enum names through ToString, so only exact, case-sensitive
        // matches select a branch. A PICTURE_GROUP counts as colorful text only when its
        // OriginalType says so. Any Type that matches no branch adds nothing.
        if (WidgetItem.Type == MediaTypeEnum.COLORFUL_TEXT.ToString() ||
            (WidgetItem.Type == MediaTypeEnum.PICTURE_GROUP.ToString() && WidgetItem.OriginalType == MediaTypeEnum.COLORFUL_TEXT.ToString()))
        {
            //彩色文字，获取父对象
            ColorfulTextMediaInfo mediaJsonInfo = WidgetItem.GetMetadata<ColorfulTextMediaInfo>();
            if (mediaJsonInfo == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }
            // Only the first family entry is taken, so Family ["A","B"] adds just "A".
            // ContentInfo, TextProperty and Font are dereferenced without null checks, so this
            // branch expects them to be present.
            if (mediaJsonInfo.ContentInfo.TextProperty.Font.Family.Count > 0)
            {
                fontFamilyList.Add(mediaJsonInfo.ContentInfo.TextProperty.Font.Family[0]);
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.ARCH_TEXT.ToString() ||
             (WidgetItem.Type == MediaTypeEnum.PICTURE_GROUP.ToString() && WidgetItem.OriginalType == MediaTypeEnum.ARCH_TEXT.ToString()))
        {
            //艺术字
            RichTextInfo mediameta = WidgetItem.GetMetadata<RichTextInfo>();
            if (mediameta == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            // Each text attribute carries its own font, so one arch text widget can add several
            // names, including the same name more than once.
            if (mediameta.Content.TextAttributes != null)
            {
                foreach (Models.JsonModel.RichText.TextAttribute ta in mediameta.Content.TextAttributes)
                {
                    // The null-conditional chain skips attributes with missing parts, and an empty
                    // or null name is never added.
                    string? fontName = ta?.TextInfo?.Font?.Family?.FirstOrDefault();
                    if (!string.IsNullOrEmpty(fontName))
                    {
                        fontFamilyList.Add(fontName);
                    }
                }
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.TABLE.ToString())
        {
            //表格
            TableInfo meta = WidgetItem.GetMetadata<TableInfo>();
            if (meta == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            if (meta.Content.TextAttributes != null)
            {
                foreach (Models.JsonModel.Table.TextAttribute ta in meta.Content.TextAttributes)
                {
                    // Table attributes hold Font directly rather than under TextInfo; the same
                    // null and empty filtering applies.
                    string? fontName = ta?.Font?.Family?.FirstOrDefault();
                    if (!string.IsNullOrEmpty(fontName))
                    {
                        fontFamilyList.Add(fontName);
                    }
                }
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.SIMPLE_WEATHER.ToString())
        {
            //天气
            WeatherMediaInfo metadata = WidgetItem.GetMetadata<WeatherMediaInfo>();
            if (metadata == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            // Weather has a single TextInfo, so it adds at most one name, the first family.
            if (metadata.TextInfo.Font.Family.Count > 0)
            {
                fontFamilyList.Add(metadata.TextInfo.Font.Family[0]);
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.ANALOG_CLOCK.ToString())
        {
            //指针
            AnalogClock mediameta = WidgetItem.GetMetadata<AnalogClock>();
            if (mediameta == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            // An analog clock adds up to two names: first from Text, then from Date. Each is
            // checked separately, so either one may be missing.
            if (mediameta.Text.TextAttributes.Font.Family.Count > 0)
            {
                fontFamilyList.Add(mediameta.Text.TextAttributes.Font.Family[0]);
            }
            if (mediameta.Date.TextAttributes.Font.Family.Count > 0)
            {
                fontFamilyList.Add(mediameta.Date.TextAttributes.Font.Family[0]);
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.DIGITAL_CLOCK.ToString())
        {
            //电子时间
            DigitalClock meta = WidgetItem.GetMetadata<DigitalClock>();
            if (meta == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            // A digital clock adds at most one name, the first family of its TextAttributes.
            if (meta.TextAttributes.Font.Family.Count > 0)
            {
                fontFamilyList.Add(meta.TextAttributes.Font.Family[0]);
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.RT_MEDIA.ToString())
        {
            //实时温湿度
            RealTimeMediaInfo metadata = WidgetItem.GetMetadata<RealTimeMediaInfo>();
            if (metadata == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            // Real-time media adds at most one name, taken from TextInfo's first family.
            if (metadata.TextInfo.Font.Family.Count > 0)
            {
                fontFamilyList.Add(metadata.TextInfo.Font.Family[0]);
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.COUNT_TIMER.ToString())
        {
            //正数计时
            TimerMedia metadata = WidgetItem.GetMetadata<TimerMedia>();
            if (metadata == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            // A count-up timer adds at most one name, taken from TextInfo's first family.
            if (metadata.TextInfo.Font.Family.Count > 0)
            {
                fontFamilyList.Add(metadata.TextInfo.Font.Family[0]);
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.COUNT_DOWNER.ToString())
        {
            //倒数计时			
            Countdown metadata = WidgetItem.GetMetadata<Countdown>();
            if (metadata == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            // A countdown adds at most one name, taken from TextAttributes' first family.
            if (metadata.TextAttributes.Font.Family.Count > 0)
            {
                fontFamilyList.Add(metadata.TextAttributes.Font.Family[0]);
            }
        }
        else if (WidgetItem.Type == MediaTypeEnum.SIMPLE_RSS.ToString())//SIMPLE_RSS
        {
            //简单RSS信息
            RssMediaInfo mediaJsonInfo = WidgetItem.GetMetadata<RssMediaInfo>();
            if (mediaJsonInfo == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{WidgetItem.Type} GetMetadata == null");
                return;
            }

            // RSS adds up to three names, in the order Title, PubTime, Body. A part whose family
            // list is empty is skipped without affecting the others.
            if (mediaJsonInfo.TextAttributes.Title.Font.Family.Count > 0)
            {
                fontFamilyList.Add(mediaJsonInfo.TextAttributes.Title.Font.Family[0]);
            }

            if (mediaJsonInfo.TextAttributes.PubTime.Font.Family.Count > 0)
            {
                fontFamilyList.Add(mediaJsonInfo.TextAttributes.PubTime.Font.Family[0]);
            }

            if (mediaJsonInfo.TextAttributes.Body.Font.Family.Count > 0)
            {
                fontFamilyList.Add(mediaJsonInfo.TextAttributes.Body.Font.Family[0]);
            }
        }
    }
    #endregion

    #region 夏令时转换
    /// <summary>
    /// Widgets of any type other than the two clocks are left untouched.
    /// </summary>
    public static void SummerTimeConversion(WidgetData widgetItem)
    {
        if (widgetItem.Type == MediaTypeEnum.ANALOG_CLOCK.ToString())
        {
            var metadata = widgetItem.GetMetadata<AnalogClock>();
            if (metadata == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{widgetItem.Type} GetMetadata == null");
                return;
            }
            // The current Gmt is passed to TimeZoneTool.GetOffset together with TimeZone and the
            // literal "GMT", and the result replaces Gmt.
            metadata.Gmt = TimeZoneTool.GetOffset(metadata.TimeZone, "GMT", metadata.Gmt);
        }
        else if (widgetItem.Type == MediaTypeEnum.DIGITAL_CLOCK.ToString())
        {
            var metadata = widgetItem.GetMetadata<DigitalClock>();
            if (metadata == null)
            {
                NLogHelper.LogInfo(LogModuleType.DataProcess, $"{widgetItem.Type} GetMetadata == null");
                return;
            }
            // The digital clock goes through the same offset recomputation as the analog clock.
            metadata.Gmt = TimeZoneTool.GetOffset(metadata.TimeZone, "GMT", metadata.Gmt);
        }
    }
    #endregion
}
