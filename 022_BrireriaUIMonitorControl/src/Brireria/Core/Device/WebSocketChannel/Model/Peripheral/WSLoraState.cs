/*
 * LoRa sync message that also serves as a bindable row. Mode and DataTime are plain properties
 * filled from the message. LastSyncTime, SyncTimeColor and SyncIcon raise change notifications
 * through ViewModelBase, so the UI updates when it sets them after the message arrives.
 */
using System.Windows.Media;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.WebSocketChannel.Model.Peripheral
{
	/// <summary>
	/// 设备推送的 LoRa 同步信号（topic LoraState 的 data）：Mode 1 为发出信号，其余为收到信号；
	/// DataTime 为信号时间（Unix 毫秒）。LastSyncTime、SyncTimeColor、SyncIcon 由界面填写。
	/// </summary>
	public class WSLoraState : ViewModelBase
	{
		private string _lastSyncTime;
		private SolidColorBrush _syncTimeColor;
		private ImageSource _syncIcon;

		public int Mode { get; set; }

		public long DataTime { get; set; }

		public string LastSyncTime
		{
			get => _lastSyncTime;
			set => SetProperty(ref _lastSyncTime, value);
		}

		public SolidColorBrush SyncTimeColor
		{
			get => _syncTimeColor;
			set => SetProperty(ref _syncTimeColor, value);
		}

		public ImageSource SyncIcon
		{
			get => _syncIcon;
			set => SetProperty(ref _syncIcon, value);
		}
	}
}
