namespace Brireria.Base.Uitls.Enums;

/// <summary>
/// 配置文件类型 
/// </summary>
public enum ConfigFileType : byte
{
    /// <summary>
    /// Byte-backed, so values must fit 0–255; 0 also equals default(ConfigFileType).
    /// </summary>
    DefaultConfigFile = 0,
}
