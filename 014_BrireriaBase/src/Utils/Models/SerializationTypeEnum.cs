namespace Brireria.Base.Utils.Models;

/// <summary>
/// 序列化方式
/// </summary>
public enum SerializationTypeEnum
{
    /// <summary>
    /// 全部成员（含 null 与默认值）
    /// </summary>
    All = 0
}
