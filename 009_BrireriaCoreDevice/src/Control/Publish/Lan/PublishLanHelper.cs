/*
 * Singleton map from a localized failure text back to its resource key, letting stored messages be
 * re-fetched in the current language.
 */
using System.Collections.Concurrent;
using Brireria.Base.Utils.Helper;

namespace Brireria.Core.Device.Control.Publish.Lan
{
	/// <summary>
	/// 发布失败原因的多语言：记录失败原因的资源键及其当时的文本，切换语言后按键重新取文本
	/// </summary>
	public class PublishLanHelper
	{
		public static PublishLanHelper Instance { get; } = new PublishLanHelper();

		/// <summary>
		/// 文本 -> 资源键
		/// </summary>
		private readonly ConcurrentDictionary<string, string> _keys = new();

		public void AddData(string resourceKey)
		{
			// Keyed by the text in the language current at this call; two keys with one text keep
			// the later.
			_keys[resourceKey.GetResource()] = resourceKey;
		}

		/// <summary>
		/// 记录过的失败原因换成当前语言的文本，其他文本原样返回
		/// </summary>
		public string ConvertToCurrentLanguage(string text)
		{
			return text != null && _keys.TryGetValue(text, out var key) ? key.GetResource() : text;
		}
	}
}
