/*
 * Implements IFontFamilyFactory for WPF: it turns a font file path plus a requested family name
 * into a FontFamily, and Register installs the single instance with FontFamilyFactoryProvider. To
 * resolve a font, it reads the family names from the file, using a cache copy or a hard link when
 * the file sits outside the installed font folders. It then chooses a candidate name and accepts a
 * binding only when a normal-weight glyph typeface loads and reports a family name that belongs to
 * the file. Verified bindings go into _resolved, keyed by path and name, and into
 * ProtocolFontNameMapper. Create also memoizes its fallback results in _created.
 */
using Microsoft.Win32;
using Brireria.Base.Log;
using Brireria.Core.Program.Helper;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using DrawingGlyphTypeface = System.Windows.Media.GlyphTypeface;
using DrawingTypeface = System.Windows.Media.Typeface;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;

namespace Brireria.UI.Program.Helper;

public sealed class WpfFontFamilyFactory : IFontFamilyFactory
{
    public static WpfFontFamilyFactory Instance { get; } = new();
    /// <summary>
    /// Holds only verified bindings, keyed by "path|name" with case-insensitive comparison;
    /// RememberResolved fills it under the requested name and also under the bound name.
    /// </summary>
    private readonly ConcurrentDictionary<string, FontFamily> _resolved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Memoizes whatever Create returned for a key, including unverified fallbacks such as Arial;
    /// once stored, that value is reused unless _resolved gains the same key first.
    /// </summary>
    private readonly ConcurrentDictionary<string, FontFamily> _created = new(StringComparer.OrdinalIgnoreCase);

    private WpfFontFamilyFactory()
    {
    }

    public static void Register()
    {
        FontFamilyFactoryProvider.SetFactory(Instance);
    }

    public FontFamily Create(string fontPath, string preferredName)
    {
        var key = CacheKey(fontPath, preferredName);
        // A verified binding takes priority over any fallback that was memoized earlier for the
        // same key.
        if (_resolved.TryGetValue(key, out var resolved))
        {
            return resolved;
        }

        // Under concurrent calls for one key, GetOrAdd may run CreateCore more than once, but only
        // one FontFamily is kept and returned to every caller.
        return _created.GetOrAdd(key, _ => CreateCore(fontPath, preferredName));
    }

    /// <summary>
    /// Although it only answers yes or no, a successful check also stores the binding in _resolved.
    /// </summary>
    public bool CanUseFile(string fontPath, string preferredName)
    {
        return TryResolve(fontPath, preferredName, out _, out _);
    }

    public bool TryCreate(string fontPath, string preferredName, out FontFamily? fontFamily)
    {
        return TryResolve(fontPath, preferredName, out fontFamily, out _);
    }

    /// <summary>
    /// Used when no family name is requested: the factory picks the name itself, returns it as
    /// protocolName, and caches the binding under both the WPF name and the protocol name.
    /// </summary>
    public bool TryOpen(string fontPath, out string protocolName, out FontFamily? fontFamily)
    {
        protocolName = string.Empty;
        fontFamily = null;
        if (string.IsNullOrWhiteSpace(fontPath) || !File.Exists(fontPath))
        {
            return false;
        }
        if (!TryOpenCore(fontPath, out protocolName, out fontFamily))
        {
            return false;
        }
        RememberResolved(fontPath, protocolName, fontFamily);
        return true;
    }

    /// <summary>
    /// Falls back in four steps: a verified binding, then an unverified file URI with the requested
    /// name, then a family looked up by name, then Arial; for example, a missing file requested as
    /// "Foo" skips the second step and returns new FontFamily("Foo").
    /// </summary>
    private FontFamily CreateCore(string fontPath, string preferredName)
    {
        if (TryResolve(fontPath, preferredName, out var resolved, out _))
        {
            return resolved!;
        }
        if (!string.IsNullOrWhiteSpace(fontPath) && File.Exists(fontPath) && !string.IsNullOrWhiteSpace(preferredName))
        {
            try
            {
                // The "./#Name" fragment selects that family inside the file that the base URI
                // points to.
                return new FontFamily(new Uri(IsolateForWpf(fontPath), UriKind.Absolute), "./#" + preferredName);
            }
            catch (Exception ex)
            {
                LogFontFailure("按文件名构造", fontPath, preferredName, ex);
            }
        }
        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            try
            {
                return new FontFamily(preferredName);
            }
            catch (Exception ex)
            {
                LogFontFailure("按族名构造", fontPath, preferredName, ex);
            }
        }
        return new FontFamily("Arial");
    }

    private bool TryOpenCore(string fontPath, out string protocolName, out FontFamily? fontFamily)
    {
        protocolName = string.Empty;
        fontFamily = null;
        if (!TryReadFamilyNames(fontPath, out var wpfPath, out var wpfNames, out var win32Names))
        {
            return false;
        }
        if (wpfNames.Count == 0)
        {
            return false;
        }

        // The protocol name is chosen in this order: the first Win32 name that is not a WPF name,
        // a shared name with CJK characters, the first shared name, a WPF name with CJK
        // characters, and finally the first WPF name. For example, WPF names ["A"] with Win32
        // names ["A","B"] give protocolName "B", and because no WPF name equals "B", the bound
        // name falls back to "A".
        var nonCjk = win32Names.FirstOrDefault(name => wpfNames.All(wpfName => !string.Equals(wpfName, name, StringComparison.OrdinalIgnoreCase)));
        var shared = win32Names.Where(name => wpfNames.Any(wpfName => string.Equals(wpfName, name, StringComparison.OrdinalIgnoreCase))).ToList();
        var savedName = nonCjk ?? shared.FirstOrDefault(ContainsCjk) ?? shared.FirstOrDefault() ?? wpfNames.FirstOrDefault(ContainsCjk) ?? wpfNames[0];
        protocolName = savedName;
        var wpfName = wpfNames.FirstOrDefault(name => string.Equals(name, savedName, StringComparison.OrdinalIgnoreCase)) ?? wpfNames[0];

        if (!TryBind(new Uri(wpfPath, UriKind.Absolute), wpfName, wpfNames, out fontFamily))
        {
            return false;
        }
        // Links the bound WPF name to the protocol name; TryOpen then caches the binding under the
        // protocol name as well.
        ProtocolFontNameMapper.Remember(wpfName, protocolName);
        RememberResolved(fontPath, wpfName, fontFamily);
        return true;
    }

    private bool TryResolve(string fontPath, string preferredName, out FontFamily? fontFamily, out string boundName)
    {
        fontFamily = null;
        boundName = string.Empty;

        // A cached verified binding is returned without touching the file.
        if (!string.IsNullOrWhiteSpace(fontPath) && !string.IsNullOrWhiteSpace(preferredName))
        {
            var directKey = CacheKey(fontPath, preferredName);
            if (_resolved.TryGetValue(directKey, out var directResolved))
            {
                fontFamily = directResolved;
                boundName = preferredName;
                return true;
            }
        }

        // Reached only on a cache miss; resolving requires both inputs and a file that exists.
        if (string.IsNullOrWhiteSpace(fontPath) || string.IsNullOrWhiteSpace(preferredName) || !File.Exists(fontPath))
        {
            return false;
        }

        if (!TryResolveCore(fontPath, preferredName, out fontFamily, out boundName))
        {
            return false;
        }

        // Stored under both the requested name and the bound name when they differ, so a later
        // lookup by either name hits the cache.
        RememberResolved(fontPath, preferredName, fontFamily);
        if (!string.IsNullOrEmpty(boundName))
        {
            RememberResolved(fontPath, boundName, fontFamily);
        }
        return true;
    }

    private bool TryResolveCore(string fontPath, string preferredName, out FontFamily? fontFamily, out string boundName)
    {
        fontFamily = null;
        boundName = string.Empty;

        if (!TryReadFamilyNames(fontPath, out var wpfPath, out var wpfNames, out var win32Names))
        {
            return false;
        }
        // The requested name must appear among the file's WPF or Win32 family names, otherwise no
        // binding is attempted.
        if (!wpfNames.Concat(win32Names).Any(name => string.Equals(name, preferredName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var fontUri = new Uri(wpfPath, UriKind.Absolute);
        // The requested name is tried first when it is a WPF name, followed by the remaining WPF
        // names in file order, de-duplicated without regard to case; a name found only among the
        // Win32 names is reached through the WPF names alone.
        var candidateNames = new List<string>();
        if (wpfNames.Any(name => string.Equals(name, preferredName, StringComparison.OrdinalIgnoreCase)))
        {
            candidateNames.Add(preferredName);
        }
        foreach (var name in wpfNames)
        {
            if (!candidateNames.Any(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase)))
            {
                candidateNames.Add(name);
            }
        }

        foreach (var candidateName in candidateNames)
        {
            if (!TryBind(fontUri, candidateName, wpfNames, out fontFamily))
            {
                continue;
            }
            boundName = candidateName;
            // Maps the name that actually bound to the name the caller asked for.
            ProtocolFontNameMapper.Remember(candidateName, preferredName);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A binding counts only if the normal typeface yields a glyph typeface with a font URI and the
    /// family reports at least one name from the file's WPF list, so a family that does not come
    /// from this file is rejected.
    /// </summary>
    private static bool TryBind(Uri fontUri, string familyName, IReadOnlyCollection<string> wpfNames, out FontFamily? fontFamily)
    {
        fontFamily = null;
        try
        {
            var candidate = new FontFamily(fontUri, "./#" + familyName);
            var typeface = new DrawingTypeface(candidate, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            if (!typeface.TryGetGlyphTypeface(out var glyph) || glyph?.FontUri == null)
            {
                return false;
            }
            var actualNames = candidate.FamilyNames.Values.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            if (actualNames.Count == 0 || !actualNames.Any(name => wpfNames.Any(wpfName => string.Equals(wpfName, name, StringComparison.OrdinalIgnoreCase))))
            {
                return false;
            }

            fontFamily = candidate;
            return true;
        }
        catch (Exception ex)
        {
            LogFontFailure("绑定", fontUri.LocalPath, familyName, ex);
            return false;
        }
    }

    /// <summary>
    /// Names are read through the isolated path, which is returned so callers build their URIs from
    /// the same location; the method succeeds when either name list is non-empty, and an exception
    /// is logged and returns false.
    /// </summary>
    private static bool TryReadFamilyNames(string fontPath, out string wpfPath, out List<string> wpfNames, out List<string> win32Names)
    {
        wpfNames = new List<string>();
        win32Names = new List<string>();
        wpfPath = IsolateForWpf(fontPath);
        try
        {
            var typeface = new DrawingGlyphTypeface(new Uri(wpfPath, UriKind.Absolute));
            wpfNames = DistinctNames(typeface.FamilyNames.Values);
            win32Names = DistinctNames(typeface.Win32FamilyNames.Values);
            return wpfNames.Count > 0 || win32Names.Count > 0;
        }
        catch (Exception ex)
        {
            LogFontFailure("读取族名", fontPath, null, ex);
            return false;
        }
    }

    /// <summary>
    /// Fonts outside the system and per-user font folders are exposed through a cache folder under
    /// local app data. The folder is keyed by source folder name, a hash of the full source folder
    /// path and file stem. On any failure the
    /// original path is returned.
    /// </summary>
    private static string IsolateForWpf(string fontPath)
    {
        var sourceDirectory = Path.GetDirectoryName(fontPath);
        if (string.IsNullOrEmpty(sourceDirectory) || IsInstalledFontDirectory(sourceDirectory))
        {
            return fontPath;
        }

        // For C:\Fonts\Custom\Brand.ttf, the folder is <LocalAppData>\…\wpf-font\Custom-<first 16
        // hex chars of SHA-256 of "C:\FONTS\CUSTOM">\Brand, and the file inside it is Brand.ttf.
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ViPlexExpress",
            "Cache",
            "wpf-font",
            Path.GetFileName(sourceDirectory) + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceDirectory.ToUpperInvariant()))).Substring(0, 16),
            Path.GetFileNameWithoutExtension(fontPath));
        var target = Path.Combine(directory, Path.GetFileName(fontPath));
        try
        {
            Directory.CreateDirectory(directory);
            // An existing cache file is reused only when its last write time and its length both
            // match the source; otherwise it is deleted and created again.
            if (File.Exists(target)
                && File.GetLastWriteTimeUtc(target) == File.GetLastWriteTimeUtc(fontPath)
                && new FileInfo(target).Length == new FileInfo(fontPath).Length)
            {
                return target;
            }
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            // A hard link is tried first, and a full copy is made when the link cannot be created,
            // for example across volumes.
            if (!CreateHardLink(target, fontPath, IntPtr.Zero))
            {
                File.Copy(fontPath, target, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            LogFontFailure("隔离字体文件", fontPath, null, ex);
            return fontPath;
        }
        // The source path is returned if the target still does not exist.
        return File.Exists(target) ? target : fontPath;
    }

    /// <summary>
    /// The match is exact and ignores case, so subfolders of the font folders are not treated as
    /// installed.
    /// </summary>
    private static bool IsInstalledFontDirectory(string directory)
    {
        var system = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var userInstalled = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "Windows",
            "Fonts");
        return string.Equals(directory, system, StringComparison.OrdinalIgnoreCase)
            || string.Equals(directory, userInstalled, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops blank names and case-insensitive duplicates, keeping the first-seen spelling and
    /// order.
    /// </summary>
    private static List<string> DistinctNames(IEnumerable<string> names)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var name in names)
        {
            if (!string.IsNullOrWhiteSpace(name) && set.Add(name))
            {
                list.Add(name);
            }
        }
        return list;
    }

    private static bool ContainsCjk(string name)
    {
        foreach (var c in name)
        {
            // Any character above code point 0x2E80 makes the name count as CJK.
            if (c > 0x2E80)
            {
                return true;
            }
        }
        return false;
    }

    private static string CacheKey(string fontPath, string name)
    {
        // The path and the name are joined with "|", and both caches compare the whole key without
        // regard to case.
        return fontPath + "|" + name;
    }

    private void RememberResolved(string fontPath, string name, FontFamily fontFamily)
    {
        // Blank names are skipped; a later binding under the same key overwrites the earlier one.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        _resolved[CacheKey(fontPath, name)] = fontFamily;
    }

    private static void LogFontFailure(string action, string fontPath, string? familyName, Exception ex)
    {
        // Logged as a UI warning with the action label, path, family, exception type and message,
        // and never rethrown.
        NLogHelper.LogWarn(LogModuleType.UI,
            $"WpfFontFamilyFactory {action}失败 fontPath={fontPath} family={familyName} ex={ex.GetType().Name} msg={ex.Message}");
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string? lpFileName, string? lpExistingFileName, IntPtr lpSecurityAttributes);
}
