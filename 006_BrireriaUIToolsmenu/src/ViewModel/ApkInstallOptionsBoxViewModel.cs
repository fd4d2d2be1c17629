using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 安装 APK 的选项：安装后自动运行、开机自启。确认或取消时回调 CallBack(是否确认, 自动运行, 开机自启)
    /// </summary>
    public class ApkInstallOptionsBoxViewModel : ViewModelBase
    {
        private bool _autoRunAfterInstall = true;
        private bool _autoStartOnBoot = true;

        public Action<bool, bool, bool> CallBack { get; set; }

        public bool AutoRunAfterInstall
        {
            get => _autoRunAfterInstall;
            set => SetProperty(ref _autoRunAfterInstall, value);
        }

        public bool AutoStartOnBoot
        {
            get => _autoStartOnBoot;
            set => SetProperty(ref _autoStartOnBoot, value);
        }

        public void Confirm()
        {
            CallBack?.Invoke(true, AutoRunAfterInstall, AutoStartOnBoot);
        }

        public void Cancel()
        {
            CallBack?.Invoke(false, AutoRunAfterInstall, AutoStartOnBoot);
        }
    }
}
