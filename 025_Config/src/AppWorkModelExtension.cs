/*
 * Maps each AppWorkModel to a Chinese display name for the Async, Local and Demo modes; any other
 * value, including an undefined number cast to the enum, falls back to its ToString text.
 */
using Config.Models;

namespace Config
{
    /// <summary>
    /// 应用工作模式扩展
    /// </summary>
    public static class AppWorkModelExtension
    {
        public static string GetAppWorkModelName(this AppWorkModel appWorkModel)
        {
            switch (appWorkModel)
            {
                case AppWorkModel.Async:
                    return "异步模式";

                case AppWorkModel.Local:
                    return "本机模式";

                case AppWorkModel.Demo:
                    return "演示模式";

                default:
                    return appWorkModel.ToString();
            }
        }
    }
}
