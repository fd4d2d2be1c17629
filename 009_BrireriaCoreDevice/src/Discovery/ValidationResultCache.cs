/*
 * Thread-safe per-IP store of validation results with a fixed lifetime, 60 seconds by default.
 * Expired entries are removed lazily, when TryGet finds them.
 */
using System.Collections.Concurrent;

namespace brireria.Core.Device.Discovery
{
	/// <summary>
	/// IP验证结果缓存管理器
	/// </summary>
	public class ValidationResultCache
	{
		private readonly TimeSpan _ttl;
		private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
		public ValidationResultCache(TimeSpan? ttl = null)
		{
			_ttl = ttl ?? TimeSpan.FromSeconds(60);
		}
		/// <summary>
		/// 尝试从缓存获取验证结果
		/// </summary>
		public bool TryGet(string ipAddress, out bool isValid)
		{
			isValid = false;

			if (!_cache.TryGetValue(ipAddress, out var entry))
				return false;

			// Expiry is inclusive: an entry set at time T with a 60-second lifetime misses from
			// T+60s onward, and reading it removes it.
			if (DateTime.UtcNow >= entry.ExpireAt)
			{
				// 过期，清理缓存
				_cache.TryRemove(ipAddress, out _);
				return false;
			}

			isValid = entry.IsValid;
			return true;
		}
		/// <summary>
		/// 添加或更新已验证的IP缓存
		/// </summary>
		public void Set(string ipAddress, bool isValid)
		{
			// Setting again replaces the old entry and restarts its lifetime from now.
			_cache[ipAddress] = new CacheEntry(isValid, DateTime.UtcNow.Add(_ttl));
		}
		/// <summary>
		/// 移除指定IP的缓存
		/// </summary>
		public bool Remove(string ipAddress)
		{
			return _cache.TryRemove(ipAddress, out _);
		}
		/// <summary>
		/// 清空所有缓存
		/// </summary>
		public void Clear()
		{
			_cache.Clear();
		}
		private readonly record struct CacheEntry(bool IsValid, DateTime ExpireAt);
	}
}
