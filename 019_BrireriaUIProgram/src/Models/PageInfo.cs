/*
 * Represents one page of a program as a bindable list item, with its order number, name, id,
 * selection and icon flags, and a thumbnail path. The main logic is an inline rename that runs
 * when the page's TextBox loses focus. The text is trimmed and checked in three ways: it must not
 * be empty, it must pass a character and length pattern, and the name must not already exist in
 * the owning program. It is then saved through PlayListService. After any rejection the TextBox is
 * reset to the current Name and an error message is shown.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using BLL.Program;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Program.Models;

public class PageInfo : Brireria.Base.Uitls.Models.ViewModelBase
{
    private int _serialNumber;
    private string _name;
    private Guid _uuid;
    private bool _isSelected;
    private bool _isDelete;
    private bool _isShowErrorTipIcon;
    private string _imageSource;

    public PageInfo(string name, int serialNumber, Guid uuid, string thumbnail)
    {
        _serialNumber = serialNumber;
        _name = name;
        _uuid = uuid;
        _imageSource = thumbnail;
    }

    public int SerialNumber
    {
        set => SetProperty(ref _serialNumber, value);
        get => _serialNumber;
    }

    public string Name
    {
        set => SetProperty(ref _name, value);
        get => _name;
    }

    public Guid Uuid
    {
        set => SetProperty(ref _uuid, value);
        get => _uuid;
    }

    public bool IsSelected
    {
        set => SetProperty(ref _isSelected, value);
        get => _isSelected;
    }

    public bool IsDelete
    {
        set => SetProperty(ref _isDelete, value);
        get => _isDelete;
    }

    public bool IsShowErrorTipIcon
    {
        set => SetProperty(ref _isShowErrorTipIcon, value);
        get => _isShowErrorTipIcon;
    }
    /// <summary>
    /// 节目图片
    /// </summary>
    public string ImageSource
    {
        get { return _imageSource; }
        set
        {
            _imageSource = value;
            // Raises the change notification on every assignment, even when the same path is
            // assigned again.
            RaisePropertyChanged("ImageSource");
        }
    }

    /// <summary>
    /// textBox失去焦点后执行命令
    /// </summary>
    public ICommand LostFocusCommand
    {
        get
        {
            // A new command is built on each read, and it can always execute.
            return new DelegateCommand<TextBox>(
                textBox =>
                {
                    // If the text is unchanged, there is nothing to save, so no message is shown.
                    if (textBox == null || Name == textBox.Text)
                    {
                        return;
                    }

                    // The owning ProgramModel must arrive through the TextBox Tag. Without it the
                    // edit is dropped silently and the typed text stays in the box.
                    if (textBox.Tag is not ProgramModel program)
                    {
                        return;
                    }

                    var name = textBox.Text.Trim();
                    //判断是否为空
                    if (string.IsNullOrEmpty(name))
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameEmpty"), ResultType.Error);
                        textBox.Text = Name;
                        return;
                    }

                    //判断字符串（中文、字母、数字、空格、符号：~!@#$^&-_+=.）为1到64个
                    var regex = "^[\\p{L}\\p{N}\\p{M} ~!@#\\$^&\\-_+=.]{1,64}$";
                    if (!RegexHelper.IsTryMatch(name, regex))
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameFailed"), ResultType.Error);
                        textBox.Text = Name;
                        return;
                    }

                    // 判断节目名是否重复
                    if (NormalSingleton<PlayListService>.Instance.CheckPageNameIsExists(program.Uuid, name))
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_NameExists"), ResultType.Error);
                        textBox.Text = Name;
                        return;
                    }

                    // The service receives the old Name and the trimmed new name. The page id it
                    // is given is the program's SelectedPage Uuid, which is null when no page is
                    // selected.
                    if (NormalSingleton<PlayListService>.Instance.UpdatePageName(program.Uuid, program.SelectedPage?.Uuid, Name, name))
                    {
                        // Name changes only after the service reports success.
                        Name = name;
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success);
                        return;
                    }

                    // After a failed save, the TextBox keeps the typed text while Name stays
                    // unchanged.
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
                },
                arg => true);
        }
    }
}
