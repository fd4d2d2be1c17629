/*
 * One relay entry used in the read and switch bodies. Only Status raises change notifications, so
 * the UI sees relay toggles but not changes to PowerIndex or Type.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.Control.Power.Model
{
	/// <summary>
	/// 多功能卡上的一路继电器：序号、状态（0 开，1 关）与标签（空为未分组）
	/// </summary>
	public class OnePowerInfo : ViewModelBase
	{
		private int _status;

		public int PowerIndex { get; set; }

		public int Status
		{
			get => _status;
			set => SetProperty(ref _status, value);
		}

		public string Type { get; set; } = string.Empty;
	}
}
