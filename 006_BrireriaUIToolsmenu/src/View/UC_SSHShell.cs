using System.Windows.Controls;

namespace Brireria.UI.Toolsmenu.View
{
    /// <summary>
    /// 旧版嵌入式 SSH 终端控件；action 收到会话标识（用作标题）。
    /// 只为已废弃的 TerminalDiagnoseViewModel 保留，不显示任何内容：SSH 终端是调试工具 SSH 页打开的
    /// SshShellWindow（由 SshShellWindowViewModel 驱动）。
    /// </summary>
    public class UC_SSHShell : UserControl
    {
        public Action<string> action;
    }
}
