/*
 * Extension methods on ScreenShotState that pick a placeholder icon from the resource dictionary
 * for states that have no live image, and report whether a state stands for a captured screenshot.
 * ConvertToImage and the two boolean checks do not call each other, and the icon lookup goes by
 * resource key name.
 */
using Brireria.Base.Utils.Helper;
using System.Windows.Media;
namespace Brireria.Bll.Device
{
    public static class ScreenShotStateExtend
    {
        /// <summary>
        /// 转成图片
        /// </summary>
        /// <param name="screenShotState"></param>
        /// <returns></returns>
        public static ImageSource ConvertToImage(this ScreenShotState screenShotState)
        {
            switch (screenShotState)
            {
                case ScreenShotState.None:
                    {
                        // The lookup is by string key, so this text must match the resource name
                        // exactly, and renaming the resource means changing it here too.
                        return ResourceDictionaryManager.GetResourceObj<ImageSource>("ScreenShot_NoneDrawingImage");
                    }
                // Offline, LogOut and VersionLow fall through to one shared icon, so on screen the
                // user cannot tell these three states apart.
                case ScreenShotState.Offline:
                case ScreenShotState.LogOut:
                case ScreenShotState.VersionLow:
                    {
                        return ResourceDictionaryManager.GetResourceObj<ImageSource>("ScreenShot_LogOutDrawingImage");
                    }
                case ScreenShotState.OutsideSource:
                    {
                        return ResourceDictionaryManager.GetResourceObj<ImageSource>("ScreenShot_OutsideSourceDrawingImage");
                    }
                case ScreenShotState.NoProgramPlay:
                    {
                        return ResourceDictionaryManager.GetResourceObj<ImageSource>("ScreenShot_NoProgramPlayDrawingImage");
                    }
                // ScreenShot, ManualScreenShot and any state not listed above return null here, so
                // callers get no placeholder for them and must handle a null image.
                default: return null;
            }
        }

        /// <summary>
        /// 显示的图片
        /// </summary>
        /// <param name="screenShotState"></param>
        /// <returns></returns>
        public static bool IsDisplayScreenShot(this ScreenShotState screenShotState)
        {
            // This set is kept separately from the one in IsScreenShot, so adding a state to one
            // method does not change the other.
            switch (screenShotState)
            {
                // Only the two screenshot states return true. Every other state returns false.
                case ScreenShotState.ScreenShot:
                case ScreenShotState.ManualScreenShot:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 是否是截图
        /// </summary>
        /// <param name="screenShotState"></param>
        /// <returns></returns>
        public static bool IsScreenShot(this ScreenShotState screenShotState)
        {
            switch (screenShotState)
            {
                // Same set as IsDisplayScreenShot: only ScreenShot and ManualScreenShot count.
                case ScreenShotState.ScreenShot:
                case ScreenShotState.ManualScreenShot:
                    return true;
            }
            return false;
        }
    }
}
