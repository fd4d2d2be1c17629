/*
 * One row of the network-detection table, raising change notifications through ViewModelBase.
 * Setting Address on a Type 0 row recomputes ValidError with IsValidURL before the value is
 * stored, and an empty address clears the error. DeepClone copies the backing fields directly, so
 * building the copy raises no notifications. EqualsByAddressAndEnable compares only Address and
 * Enable and returns false for null.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.Control.NetWork.model
{
	/// <summary>
	/// 网络检测表格的一行。Type 0 的行由用户添加、可编辑；其地址变化时即校验（ValidError）。
	/// </summary>
	public class NetworkDetectInfo : ViewModelBase
	{
		private string _address;
		private bool _enable;
		private bool _isURLEdit;
		private bool _validError;

		public Guid UUID { get; set; }

		/// <summary>
		/// 显示序号，从 1 开始
		/// </summary>
		public int Index { get; set; }

		public int Type { get; set; }

		public bool IsEdit { get; set; }

		public bool IsDelete { get; set; }

		public string Address
		{
			get => _address;
			set
			{
				// Only Type 0 rows are checked; rows of any other type keep whatever ValidError
				// they already had.
				if (Type == 0)
				{
					// Example: "example.com" passes, "localhost" fails because a DNS host needs a
					// dot, and "" sets no error.
					ValidError = !string.IsNullOrEmpty(value) && !IsValidURL(value);
				}
				SetProperty(ref _address, value);
			}
		}

		public bool Enable
		{
			get => _enable;
			set => SetProperty(ref _enable, value);
		}

		/// <summary>
		/// 地址是否处于编辑状态
		/// </summary>
		public bool IsURLEdit
		{
			get => _isURLEdit;
			set => SetProperty(ref _isURLEdit, value);
		}

		/// <summary>
		/// 地址不是合法的网址或 IPv4 地址
		/// </summary>
		public bool ValidError
		{
			get => _validError;
			set => SetProperty(ref _validError, value);
		}

		/// <summary>
		/// 合法地址：http/https 网址、带点的域名或 IPv4 地址（无协议头时按 http 看待）
		/// </summary>
		public bool IsValidURL(string address)
		{
			if (string.IsNullOrWhiteSpace(address))
			{
				return false;
			}

			var text = address.Trim();
			if (!text.Contains("://"))
			{
				text = "http://" + text;
			}

			return Uri.TryCreate(text, UriKind.Absolute, out var uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
				&& (uri.HostNameType == UriHostNameType.IPv4 || (uri.HostNameType == UriHostNameType.Dns && uri.Host.Contains('.')));
		}

		public bool EqualsByAddressAndEnable(NetworkDetectInfo other)
		{
			return other != null && Address == other.Address && Enable == other.Enable;
		}

		/// <summary>
		/// 复制一份（不带属性变更订阅）
		/// </summary>
		public NetworkDetectInfo DeepClone()
		{
			// Assigning the backing fields skips the Address setter, so ValidError is copied as it
			// is rather than recomputed.
			return new NetworkDetectInfo
			{
				UUID = UUID,
				Index = Index,
				Type = Type,
				IsEdit = IsEdit,
				IsDelete = IsDelete,
				_address = _address,
				_enable = _enable,
				_isURLEdit = _isURLEdit,
				_validError = _validError,
			};
		}
	}
}
