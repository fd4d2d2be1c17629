/*
 * Holds the raw, unvalidated text of the SDK connection form as change-notifying properties, which
 * TbPublicSdkUiAdapter turns into a config and back.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public sealed class TbPublicSdkUiModel : ViewModelBase
    {
        /// <summary>
        /// The defaults match what ToUiModel produces for a null config: IP mode, empty host texts,
        /// port "0" and not configured. The port stays text so that unparsable input reaches the
        /// adapter's PortRange check.
        /// </summary>
        private string _hostMode = "Ip";
        private string _domainText = string.Empty;
        private string _ipText = string.Empty;
        private string _portText = "0";
        private bool _isEncrypt;
        private bool _isBusy;
        private bool _isConfigured;

        public string HostMode
        {
            get => _hostMode;
            set => SetProperty(ref _hostMode, value);
        }

        public string DomainText
        {
            get => _domainText;
            set => SetProperty(ref _domainText, value);
        }

        public string IpText
        {
            get => _ipText;
            set => SetProperty(ref _ipText, value);
        }

        public string PortText
        {
            get => _portText;
            set => SetProperty(ref _portText, value);
        }

        public bool IsEncrypt
        {
            get => _isEncrypt;
            set => SetProperty(ref _isEncrypt, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public bool IsConfigured
        {
            get => _isConfigured;
            set => SetProperty(ref _isConfigured, value);
        }
    }
}
