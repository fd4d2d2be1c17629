/*
 * Item view model for one offline schedule in a list: identity, size, resolution, timestamps, and
 * UI state such as selection, rename mode and search visibility, all exposed as notifying
 * properties. Each context-menu command forwards the item's uuid, an operation code and its name
 * to the single RightButtonAction set by the list, so the list decides what each code does.
 * Renaming ends through RenameSaveCommand, which acts only while IsEdit is true and passes the
 * trimmed name to RenameSaveAction.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Schedule.Models
{
    /// <summary>
    /// 离线排期列表中的一项。右键菜单的命令以操作码转给 RightButtonAction，
    /// 名称编辑结束后经 RenameSaveAction 保存。
    /// </summary>
    public class ScheduleModel : ViewModelBase
    {
        /// <summary>
        /// RightButtonAction 的操作码，接收方只按数值区分
        /// </summary>
        public const int COPY = 0;
        public const int DELETE = 1;
        public const int RENAME = 2;
        /// <summary>
        /// The codes are not consecutive: 3 is not assigned here, and EXPORT is 4.
        /// </summary>
        public const int EXPORT = 4;
        public const int UDISKPLAY = 5;

        private string _uuid;
        private string _name;
        private double _width;
        private double _height;
        private DateTime _desktopCreateTime;
        private DateTime _desktopUpdateTime;
        private long _size;
        private long _totalDuration;
        private bool _isOther;
        private bool _isSelected;
        private bool _isEdit;
        private Visibility _visibility = Visibility.Visible;

        /// <summary>
        /// Size, TotalDuration and the flags start at their defaults and are filled in through the
        /// setters; Visibility starts as Visible.
        /// </summary>
        public ScheduleModel(string uuid, string name, double width, double height, DateTime desktopCreateTime, DateTime desktopUpdateTime)
        {
            _uuid = uuid;
            _name = name;
            _width = width;
            _height = height;
            _desktopCreateTime = desktopCreateTime;
            _desktopUpdateTime = desktopUpdateTime;
        }

        public string Uuid
        {
            get => _uuid;
            set => SetProperty(ref _uuid, value);
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public double Width
        {
            get => _width;
            set => SetProperty(ref _width, value);
        }

        public double Height
        {
            get => _height;
            set => SetProperty(ref _height, value);
        }

        public DateTime DesktopCreateTime
        {
            get => _desktopCreateTime;
            set => SetProperty(ref _desktopCreateTime, value);
        }

        public DateTime DesktopUpdateTime
        {
            get => _desktopUpdateTime;
            set => SetProperty(ref _desktopUpdateTime, value);
        }

        /// <summary>
        /// 排期内各节目文件大小之和（字节）
        /// </summary>
        public long Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }

        public long TotalDuration
        {
            get => _totalDuration;
            set => SetProperty(ref _totalDuration, value);
        }

        /// <summary>
        /// 分辨率与当前设备不同
        /// </summary>
        public bool IsOther
        {
            get => _isOther;
            set => SetProperty(ref _isOther, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// 名称处于编辑状态
        /// </summary>
        public bool IsEdit
        {
            get => _isEdit;
            set => SetProperty(ref _isEdit, value);
        }

        /// <summary>
        /// 搜索结果中是否显示
        /// </summary>
        public Visibility Visibility
        {
            get => _visibility;
            set => SetProperty(ref _visibility, value);
        }

        /// <summary>
        /// Arguments are the uuid, the operation code and the name, in that order.
        /// </summary>
        public Action<string, int, string> RightButtonAction { get; set; }

        /// <summary>
        /// Arguments are the uuid and the trimmed new name.
        /// </summary>
        public Action<string, string> RenameSaveAction { get; set; }

        /// <summary>
        /// Each read builds a new command with no can-execute predicate; all five menu commands
        /// differ only in the code they pass.
        /// </summary>
        public ICommand CopyCommand => new DelegateCommand<object>(_ => RightButtonAction?.Invoke(Uuid, COPY, Name));

        public ICommand DeleteCommand => new DelegateCommand<object>(_ => RightButtonAction?.Invoke(Uuid, DELETE, Name));

        public ICommand RenameCommand => new DelegateCommand<object>(_ => RightButtonAction?.Invoke(Uuid, RENAME, Name));

        public ICommand ExportCommand => new DelegateCommand<object>(_ => RightButtonAction?.Invoke(Uuid, EXPORT, Name));

        public ICommand UDiskPlayCommand => new DelegateCommand<object>(_ => RightButtonAction?.Invoke(Uuid, UDISKPLAY, Name));

        /// <summary>
        /// 名称编辑结束（失去焦点或回车）：退出编辑并保存去掉首尾空白的名称
        /// </summary>
        public ICommand RenameSaveCommand => new DelegateCommand<object>(_ => EndEdit());

        private void EndEdit()
        {
            // This guard turns a second trigger into a no-op, for example Enter followed by losing
            // focus, so the name is saved only once.
            if (!IsEdit)
            {
                return;
            }

            // Edit mode ends before the save callback runs, so the handler sees the item already
            // out of editing; a null name stays null.
            IsEdit = false;
            Name = Name?.Trim();
            RenameSaveAction?.Invoke(Uuid, Name);
        }
    }
}
