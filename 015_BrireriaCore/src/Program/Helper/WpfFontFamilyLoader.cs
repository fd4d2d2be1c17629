/*
 * Static entry point for font loading. The four font methods forward to whichever factory
 * FontFamilyFactoryProvider.Current holds at call time, so they pick up a later SetFactory. The
 * two name methods forward to ProtocolFontNameMapper.
 */
using System.Windows.Media;

namespace Brireria.Core.Program.Helper;

public static class WpfFontFamilyLoader
{
    /// <summary>
    /// With no factory registered, this returns a font built from the name or Arial, never one
    /// bound to fontPath.
    /// </summary>
    public static FontFamily Create(string fontPath, string preferredName) =>
        FontFamilyFactoryProvider.Current.Create(fontPath, preferredName);

    public static bool CanUseFile(string fontPath, string preferredName) =>
        FontFamilyFactoryProvider.Current.CanUseFile(fontPath, preferredName);

    public static bool TryCreate(string fontPath, string preferredName, out FontFamily? fontFamily) =>
        FontFamilyFactoryProvider.Current.TryCreate(fontPath, preferredName, out fontFamily);

    public static bool TryOpen(string fontPath, out string protocolName, out FontFamily? fontFamily) =>
        FontFamilyFactoryProvider.Current.TryOpen(fontPath, out protocolName, out fontFamily);

    public static string ToProtocolName(string fontFamilyText) =>
        ProtocolFontNameMapper.ToProtocolName(fontFamilyText);

    public static string RestoreProtocolText(string fontFamilyText) =>
        ProtocolFontNameMapper.RestoreProtocolText(fontFamilyText);
}
