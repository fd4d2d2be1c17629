namespace Brireria.UI.Program.DataAccess;

/// <summary>
/// 素材库的入口：取素材库存取单例 <see cref="MediaStoreDB"/>。
/// </summary>
public static class MediaStoreManager
{
    public static MediaStoreDB GetInstance() => MediaStoreDB.Instance;
}
