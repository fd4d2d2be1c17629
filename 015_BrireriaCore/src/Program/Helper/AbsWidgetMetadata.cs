namespace Brireria.Core.Program.Helper;

/// <summary>
/// 组件元数据基类的公共换算：滚动速度在协议中可为档位（1-10）或像素/秒（1-500）。
/// </summary>
public abstract class AbsWidgetMetadata
{
    private const int MinSpeedLevel = 1;
    private const int MaxSpeedLevel = 10;
    private const int MaxSpeedPixel = 500;

    /// <summary>
    /// 预览（截图）统一按像素速度：像素速度原样返回；档位按比例换算，10 档为 500 像素/秒。
    /// </summary>
    public static int GetPreviewSpeedByPix(bool speedByPixelEnable, int speed)
    {
        if (speedByPixelEnable)
        {
            return speed;
        }
        int level = Math.Min(Math.Max(MinSpeedLevel, speed), MaxSpeedLevel);
        return level * MaxSpeedPixel / MaxSpeedLevel;
    }
}
