/*
 * A file manager row whose Name and IsChecked raise change notifications through
 * ViewModelBase.SetProperty, while path, time, file flag and size are fixed at construction.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Toolsmenu.Models.DebugToolsSubItem
{
    /// <summary>
    /// 文件管理列表的一行（也用作路径导航的一段）：目录的 FilePath 以 "/" 结尾
    /// </summary>
    public class FileInfoItem : ViewModelBase
    {
        private string _name;
        private bool _isChecked;

        public FileInfoItem(string name, string filePath, string modifyTime, bool isFile, long sizeValue = 0)
        {
            // The field is set directly, bypassing SetProperty, so construction raises no change
            // notification.
            _name = name;
            FilePath = filePath;
            ModifyTime = modifyTime;
            IsFile = isFile;
            SizeValue = sizeValue;
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string FilePath { get; }

        public string ModifyTime { get; }

        public bool IsFile { get; }

        public long SizeValue { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
