using System.Windows.Controls;

namespace Brireria.UI.Toolsmenu.View
{
    /// <summary>
    /// 旧版嵌入式 SSH 终端控件；action 收到会话标识（用作标题）
    /// </summary>
    public class UC_SSHShell : UserControl
    {
        public Action<string> action;
    }
}
