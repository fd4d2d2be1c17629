/*
 * Binds one alert record for display, adding derived text properties that views can refresh
 * through property-change notifications. The derived values are computed on every read and never
 * stored.
 */
using Brireria.Base.Uitls.Models;
using Newtonsoft.Json;

namespace Brireria.Core.Device.Log.Model
{
	/// <summary>
	/// 一条告警记录：Type 1 为设备异常，2 为节目异常；AlarmRecoverTime 为恢复时间（毫秒），0 表示未恢复
	/// </summary>
	public class AlertRecordItem : ViewModelBase
	{
		[JsonProperty("currentTime")]
		public string CurrentTime { get; set; }

		[JsonProperty("type")]
		public int Type { get; set; }

		[JsonProperty("content")]
		public string Content { get; set; }

		[JsonProperty("alarmRecoverTime")]
		public long AlarmRecoverTime { get; set; }

		[JsonIgnore]
		public string ContentDisplayText => Content;

		/// <summary>
		/// 本地时间 "yyyy-MM-dd HH:mm:ss"，未恢复为 "--"
		/// </summary>
		[JsonIgnore]
		public string AlarmRecoverTimeDisplayText => AlarmRecoverTime > 0
			? DateTimeOffset.FromUnixTimeMilliseconds(AlarmRecoverTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss")
			: "--";

		/// <summary>
		/// 切换语言后通知显示文本刷新
		/// </summary>
		public void InvalidateLocalizedDisplay()
		{
			// Only raises change notices; the new values are computed when views read the
			// properties again.
			RaisePropertyChanged(nameof(ContentDisplayText));
			RaisePropertyChanged(nameof(AlarmRecoverTimeDisplayText));
		}
	}
}
