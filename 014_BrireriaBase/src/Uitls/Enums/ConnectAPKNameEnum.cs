/*
 * Three consecutive values from 0; the default value is ScreenService.
 */
namespace Brireria.Base.Uitls.Enums;

/// <summary>
/// 连接APK包名枚举
/// </summary>
public enum ConnectAPKNameEnum
{
    ScreenService = 0,
    SystemSetting = 1,
    Player = 2
}
