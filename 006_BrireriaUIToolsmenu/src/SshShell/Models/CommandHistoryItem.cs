using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brireria.UI.Toolsmenu.SshShell.Models
{
    /// <summary>
    /// 命令历史记录的视图模型。
    /// </summary>
    public partial class CommandHistoryItem : ObservableObject
    {
        /// <summary>
        /// 提示路径（例如：/root/test &gt; ）。
        /// </summary>
        [ObservableProperty]
        private string _promptPath = string.Empty;

        /// <summary>
        /// 命令内容。
        /// </summary>
        [ObservableProperty]
        private string _commandText = string.Empty;

        /// <summary>
        /// 命令执行结果。
        /// </summary>
        [ObservableProperty]
        private string _outputText = string.Empty;

        /// <summary>
        /// 创建时间。
        /// </summary>
        [ObservableProperty]
        private DateTime _createdAt = DateTime.Now;
    }
}
