/*
 * RegisterFamilyAlias and EnsureFamilyListed have empty default bodies, so implementers need
 * supply only the lookup and file registration.
 */
namespace Brireria.Core.AiBeautify.Asset;

/// <summary>本地字体注册表：查询已注册字体、注册字体文件与 family 别名。</summary>
public interface IAiBeautifyFontRegistrar
{
    bool TryGetExistingFont(string family, out string fontPath);

    string RegisterFontFile(string fontPath);

    public void RegisterFamilyAlias(string family, string fontPath, string fileFamilyName)
    {
    }

    public void EnsureFamilyListed(string family, string fontPath)
    {
    }
}
