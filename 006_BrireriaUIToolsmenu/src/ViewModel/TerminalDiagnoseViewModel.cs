/*
 * Holds bindable state for a view that hosts an embedded UC_SSHShell control. The constructor
 * creates the control and hooks its action to sshAction. When the control raises that action,
 * sshAction shows the passed string as SSHTitle and clears IsSSHUse and IsShellChecked. The
 * remaining properties are plain fields that notify on change.
 */
using System;
using Brireria.Base.Uitls.Models;
using Brireria.UI.Toolsmenu.View;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// SSH 终端界面中需要绑定的属性
    /// </summary>
    [Obsolete("旧版嵌入式 SSH 诊断 ViewModel，已由独立窗口 SshShell 替代；仅为兼容历史链路暂时保留，请勿新增调用。", false)]
    public class TerminalDiagnoseViewModel : ViewModelBase
    {
        private string _windowTitle;
        private string _SSHTitle;
        private string _password;
        private UC_SSHShell _SSHShellUserControl;
        /// <summary>
        /// Both flags start true and are only switched off by sshAction.
        /// </summary>
        private bool _isSSHUse = true;
        private bool _isShellChecked = true;


        public TerminalDiagnoseViewModel()
        {
            _SSHShellUserControl = new UC_SSHShell();
            // Only this constructor-built control is wired to sshAction.
            _SSHShellUserControl.action = sshAction;

        }

        /// <summary>
        /// Sets both flags to false and replaces the title on every call; nothing here sets the
        /// flags back to true.
        /// </summary>
        public void sshAction(string key)
        {
            IsSSHUse = false;
            SSHTitle = key;
            IsShellChecked = false;
        }
        
        
        
        /// <summary>
        /// 窗口的标题
        /// </summary>
        public string WindowTitle
        {
            get { return _windowTitle; }
            set
            {
                SetProperty(ref _windowTitle, value);
            }
        }
        
        public string SSHTitle
        {
            get { return _SSHTitle; }
            set
            {
                SetProperty(ref _SSHTitle, value);
            }
        }

        /// <summary>
        /// ssh是否已经使用
        /// </summary>
        public bool IsSSHUse
        {
            get { return _isSSHUse; }
            set
            {
                SetProperty(ref _isSSHUse, value);
            }
        }

        /// <summary>
        /// Password
        /// </summary>
        public string Password
        {
            get { return _password; }
            set
            {
                SetProperty(ref _password, value);
            }
        }

        public bool IsShellChecked
        {
            get { return _isShellChecked; }
            set { SetProperty(ref _isShellChecked, value); }
        }

        /// <summary>
        /// Shell命令行
        /// </summary>
        public UC_SSHShell SSHUserControl
        {
            // Assigning a different control here does not attach sshAction to it.
            get { return _SSHShellUserControl; }
            set
            {
                SetProperty(ref _SSHShellUserControl, value);
            }
        }
    }
}
