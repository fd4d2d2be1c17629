/*
 * Holds the process-wide IFontFamilyFactory that all font loading goes through. SetFactory swaps
 * it atomically and Current reads it. Until a factory is set, a fallback answers every call. In
 * that fallback only Create returns a font, built from the preferred name or from Arial, and the
 * file-based methods report failure. The first call to any fallback method logs a single warning.
 */
using Brireria.Base.Log;
using System.Windows.Media;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 公共字体加载器的服务工厂入口。
/// Presentation 层启动时通过 SetFactory 注入跨进程共享的实现；
/// 未注册时仅按 GDI 名称解析，不会记录未安装字体，也不会响应系统字体变化。
/// </summary>
public static class FontFamilyFactoryProvider
{
    private sealed class UnregisteredFontFamilyFactory : IFontFamilyFactory
    {
        public static readonly UnregisteredFontFamilyFactory Instance = new();
        /// <summary>
        /// 0 until the first warning, then 1. The atomic exchange makes sure only one caller among
        /// concurrent ones logs.
        /// </summary>
        private int _warned;

        public FontFamily Create(string fontPath, string preferredName)
        {
            WarnOnce();
            if (!string.IsNullOrWhiteSpace(preferredName))
            {
                try
                {
                    // fontPath is ignored here. If constructing by name throws, the exception is
                    // logged and the code falls through to Arial.
                    return new FontFamily(preferredName);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogWarn(LogModuleType.DataProcess,
                        $"FontFamily 按名字构造失败 family={preferredName} ex={ex.GetType().Name} msg={ex.Message}");
                }
            }
            return new FontFamily("Arial");
        }

        public bool CanUseFile(string fontPath, string preferredName)
        {
            WarnOnce();
            return false;
        }

        public bool TryCreate(string fontPath, string preferredName, out FontFamily? fontFamily)
        {
            WarnOnce();
            fontFamily = null;
            return false;
        }

        public bool TryOpen(string fontPath, out string protocolName, out FontFamily? fontFamily)
        {
            WarnOnce();
            protocolName = string.Empty;
            fontFamily = null;
            return false;
        }

        private void WarnOnce()
        {
            if (Interlocked.Exchange(ref _warned, 1) != 0) return;
            NLogHelper.LogWarn(LogModuleType.DataProcess, "IFontFamilyFactory 未注册，字体文件不会按文件绑定");
        }
    }

    private static IFontFamilyFactory _current = UnregisteredFontFamilyFactory.Instance;

    public static IFontFamilyFactory Current => _current;

    public static void SetFactory(IFontFamilyFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // A later call replaces the earlier factory. Code that already read Current keeps the
        // reference it got. A null factory throws before anything changes.
        Interlocked.Exchange(ref _current, factory);
    }
}
