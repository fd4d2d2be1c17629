/*
 * Gives one shared T per closed generic type, created on first read of Instance. Activator is
 * called with nonPublic set to true, so private constructors work.
 */
namespace Brireria.Base.Utils.Models;

/// <summary>
/// 普通单例：首次访问 Instance 时创建（线程安全）
/// </summary>
public class NormalSingleton<T> where T : class
{
    private static readonly Lazy<T> _instance = new(() => (T)Activator.CreateInstance(typeof(T), true));

    public static T Instance => _instance.Value;
}
