/*
 * Represents one program in the play list as a bindable view-model. It holds the program's
 * timestamps, size, dimensions, import, download and AI-status state, and an observable list of
 * PageInfo with one selected page. Selecting a page marks it, unmarks the others by Uuid, then
 * raises PageChange. The program name is edited in place: the focus commands make the TextBox
 * editable and select its text, and losing focus makes it read-only again, trims Name and passes
 * it to RenameSaveAction. The context-menu commands are cached and gated by
 * AreContextMenuActionsEnabled, and each sends an action code with Uuid and Name to
 * RightButtonAction.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.ProgramImport.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Brireria.UI.Program.Models;

public class ProgramModel : Brireria.Base.Uitls.Models.ViewModelBase
{
    private const int DEFAULT_JTPROGRAMID = 1;

    private int _jTProgramId;
    private bool _isJTProgram;
    private DateTime _desktopUpdatetime;
    private string _desktopUpdatetimeStr;
    private DateTime _desktopCreateTime;
    private ProgramImportFromDeviceTask? _importTask;
    private bool _isRelatedPrograms;
    private bool _isImportSuccess;
    private string _size;
    private string _uuid;
    private string _name;
    private int _width;
    private int _height;
    private long _totalDuration;
    private ObservableCollection<PageInfo> _pages;
    private PageInfo _selectedPage;
    private ImageSource _downStatusPic;
    private int _downStatus;
    private bool _showAgainImport;
    private bool _showDelete;
    private string _tipsContext;
    private int _process;
    private Visibility _visibility;
    private bool _isSelected;
    /// <summary>
    /// Counts how many times IsSelected has been set to true. It is never reset, so IsSecondSelect
    /// can turn on only once.
    /// </summary>
    private int _selectionCount;
    private bool _isSecondSelect;
    private bool _isEdit;
    private Brush _textBoxForeground;
    /// <summary>
    /// PageSort compares the page count with the maximum to decide whether adding a page is still
    /// offered.
    /// </summary>
    public const int PAGE_MAX_COUNT = 100;
    public const int PAGE_MIN_COUNT = 1;
    private bool _isAddPage;

    /// <summary>
    /// Action codes passed as the int argument of RightButtonAction by the context-menu commands.
    /// </summary>
    public const int COPY = 0;
    public const int DELETE = 1;
    public const int RENAME = 2;
    public const int EDIT_JTPROGRAMID = 3;
    public const int EXPORT = 4;
    public const int UDISKPLAY = 5;

    private bool _areContextMenuActionsEnabled;

    /// <summary>
    /// Fields are assigned directly, bypassing the setters. So DesktopUpdatetimeStr stays null
    /// until DesktopUpdatetime is set through its property.
    /// </summary>
    public ProgramModel(string name, DateTime desktopUpdatetime, int width, int height, string uuid, DateTime desktopCreateTime, string size)
    {
        // 使用默认值初始化字段
        _jTProgramId = DEFAULT_JTPROGRAMID;
        _desktopUpdatetime = desktopUpdatetime;
        _desktopCreateTime = desktopCreateTime;
        // Starts true, matching the rule in ImportTask that having no task counts as success.
        _isImportSuccess = true;
        _size = size;
        _uuid = uuid;
        _name = name;
        _width = width;
        _height = height;
        _pages = new ObservableCollection<PageInfo>();
        // 文本框颜色字体颜色
        _textBoxForeground = ResourceDictionaryManager.GetResourceObj<Brush>("ColorTipTextLeve1");
        // 设置默认值
        _areContextMenuActionsEnabled = true;
    }

    public int JTProgramId
    {
        set => SetProperty(ref _jTProgramId, value);
        get => _jTProgramId;
    }

    public bool IsJTProgram
    {
        set => SetProperty(ref _isJTProgram, value);
        get => _isJTProgram;
    }

    public DateTime DesktopUpdatetime
    {
        set
        {
            SetProperty(ref _desktopUpdatetime, value);
            // Keeps the display string in step with the date, using year-month-day order, a
            // 24-hour clock and zero-padded fields.
            DesktopUpdatetimeStr = value.ToString("yyyy-MM-dd HH:mm:ss");
        }
        get => _desktopUpdatetime;
    }

    public string DesktopUpdatetimeStr
    {
        get => _desktopUpdatetimeStr;
        set => SetProperty(ref _desktopUpdatetimeStr, value);
    }

    public DateTime DesktopCreateTime
    {
        set => SetProperty(ref _desktopCreateTime, value);
        get => _desktopCreateTime;
    }

    public string DesktopCreateTimeStr
    {
        // Formatted on each read. The DesktopCreateTime setter raises no notification for this
        // property, so a binding refreshes only when it reads again.
        get => DesktopCreateTime.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public ProgramImportFromDeviceTask? ImportTask
    {
        get => _importTask;
        set
        {
            SetProperty(ref _importTask, value);
            // A null task or a Success status counts as a successful import; any other status sets
            // IsImportSuccess to false.
            IsImportSuccess = ImportTask == null || ImportTask.Status == ProgramImportFromDeviceTaskStatus.Success;
        }
    }

    public bool IsRelatedPrograms
    {
        get => _isRelatedPrograms;
        set => SetProperty(ref _isRelatedPrograms, value);
    }

    public bool IsImportSuccess
    {
        set => SetProperty(ref _isImportSuccess, value);
        get => _isImportSuccess;
    }

    public string Size
    {
        set => SetProperty(ref _size, value);
        get => _size;
    }

    public string Uuid
    {
        set => SetProperty(ref _uuid, value);
        get => _uuid;
    }

    public string Name
    {
        set => SetProperty(ref _name, value);
        get => _name;
    }

    public int Width
    {
        set => SetProperty(ref _width, value);
        get => _width;
    }

    public int Height
    {
        set => SetProperty(ref _height, value);
        get => _height;
    }

    public long TotalDuration
    {
        set => SetProperty(ref _totalDuration, value);
        get => _totalDuration;
    }

    public ObservableCollection<PageInfo> Pages
    {
        set => SetProperty(ref _pages, value);
        get => _pages;
    }

    [JsonIgnore]
    public PageInfo? SelectedPage
    {
        set
        {
            // The side effects run only when SetProperty returns true. Setting null still passes
            // null to PageChange but leaves every page's IsSelected as it was, because SelectPage
            // returns early.
            if (SetProperty(ref _selectedPage, value))
            {
                SelectPage(value);
                PageChange?.Invoke(value);
            }
        }
        get => _selectedPage;
    }

    public ImageSource DownStatusPic
    {
        set => SetProperty(ref _downStatusPic, value);
        get => _downStatusPic;
    }

    public int DownStatus
    {
        set => SetProperty(ref _downStatus, value);
        get => _downStatus;
    }

    /// <summary>
    /// 更新失败是否需要显示重新导入
    /// </summary>
    public bool ShowAgainImport
    {
        get => _showAgainImport;
        set => SetProperty(ref _showAgainImport, value);
    }

    /// <summary>
    /// 更新失败是否需要显示删除
    /// </summary>
    public bool ShowDelete
    {
        get => _showDelete;
        set => SetProperty(ref _showDelete, value);
    }

    /// <summary>
    /// 下装状态提示文案
    /// </summary>
    public string TipsContext
    {
        get => _tipsContext;
        set => SetProperty(ref _tipsContext, value);
    }

    /// <summary>
    /// 进度
    /// </summary>
    public int Process
    {
        get => _process;
        set => SetProperty(ref _process, value);
    }

    public Visibility Visibility
    {
        set => SetProperty(ref _visibility, value);
        get => _visibility;
    }

    /// <summary>
    /// 选择当前页
    /// </summary>
    private void SelectPage(PageInfo selectedPage)
    {
        if (selectedPage == null)
        {
            return;
        }

        if (Pages != null)
        {
            foreach (var page in Pages)
            {
                // Matches by Uuid rather than by reference, so the selected item and any page with
                // the same Uuid are marked, and all others are cleared.
                page.IsSelected = page.Uuid == selectedPage.Uuid;
            }
        }
    }

    public bool IsSelected
    {
        set
        {
            // The foreground is refreshed after the field is written because
            // UpdateTextBoxForeground reads _isSelected.
            SetProperty(ref _isSelected, value);
            UpdateTextBoxForeground();
            if (_isSelected)
            {
                // Counts every assignment of true, even when the program is already selected. For
                // example, the sequence true, false, true turns on IsSecondSelect at the second
                // true, and later assignments leave it as it is.
                _selectionCount++;
                if (_selectionCount == 2)
                {
                    IsSecondSelect = true;
                }
            }
        }
        get => _isSelected;
    }

    public bool IsSecondSelect
    {
        get => _isSecondSelect;
        set => SetProperty(ref _isSecondSelect, value);
    }

    public bool IsEdit
    {
        set => SetProperty(ref _isEdit, value);
        get => _isEdit;
    }

    public Brush TextBoxForeground
    {
        set => SetProperty(ref _textBoxForeground, value);
        get => _textBoxForeground;
    }

    /// <summary>
    /// 聚焦后光标定位到末尾
    /// </summary>
    public ICommand FocusEndCommand
    {
        get
        {
            // A new command is built on each read, and it can always execute.
            return new DelegateCommand<TextBox>(
                FocusEnd,
                arg => true);
        }
    }

    public void FocusEnd(TextBox textBox)
    {
        if (textBox == null)
        {
            return;
        }
        // Turns focusability and hit-testing back on, after LostFocus turned them off.
        textBox.Focusable = true;
        textBox.IsHitTestVisible = true;
        textBox.Background = ResourceDictionaryManager.GetResourceObj<Brush>("DefaultBackground");
        UpdateTextBoxForeground();
        // Focus is requested only when the box can accept it. Setting the scope's focused element
        // and calling Focus gives the box logical focus and keyboard focus, and SelectAll then
        // highlights the whole name.
        if (textBox.Focusable && textBox.IsEnabled && textBox.IsVisible)
        {
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(textBox), textBox);
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    public ICommand LoadedCommand
    {
        get
        {
            return new DelegateCommand<TextBox>(
                LoadedCommandAction,
                arg => true);
        }
    }

    private void LoadedCommandAction(TextBox textBox)
    {
        // 添加节目时，textbox没加载出来就执行了需要加一个判断
        if (textBox == null || IsSelected == false)
        {
            return;
        }

        FocusEnd(textBox);
    }

    /// <summary>
    /// 焦点丢失
    /// </summary>
    public void OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            LostFocus(textBox);
        }
    }

    public ICommand LostFocusCommand
    {
        get
        {
            return new DelegateCommand<TextBox>(
                LostFocus,
                arg => true);
        }
    }

    private void LostFocus(TextBox textBox)
    {
        if (textBox == null)
        {
            return;
        }
        // Makes the box inert and see-through, so it shows the name as plain text until FocusEnd
        // enables it again.
        textBox.Focusable = false;
        textBox.IsHitTestVisible = false;
        textBox.IsReadOnly = true;
        textBox.Cursor = Cursors.Arrow;
        textBox.Background = Brushes.Transparent;
        UpdateTextBoxForeground();
        IsEdit = false;
        // Runs on every loss of focus, whether or not the name changed, so RenameSaveAction
        // receives the trimmed name each time and must cope with an unchanged name.
        Name = Name.Trim();
        RenameSaveAction?.Invoke(Uuid, Name);
    }

    internal void UpdateTextBoxForeground()
    {
        // Selected programs use TextColor5 and others use TextColor1, both looked up from the
        // resource dictionary on each call.
        if (_isSelected)
        {
            TextBoxForeground = ResourceDictionaryManager.GetResourceObj<Brush>("TextColor5");
        }
        else
        {
            TextBoxForeground = ResourceDictionaryManager.GetResourceObj<Brush>("TextColor1");
        }
    }

    public void PageSort()
    {
        //展示删除图标
        var showDelete = Pages.Count > 1;
        IsAddPage = Pages.Count < ProgramModel.PAGE_MAX_COUNT;
        for (int i = 0; i < Pages.Count; i++)
        {
            Pages[i].SerialNumber = i + 1;
            Pages[i].IsDelete = showDelete;
        }
    }

    /// <summary>
    /// 是否展示新增页图标
    /// </summary>
    public bool IsAddPage
    {
        set => SetProperty(ref _isAddPage, value);
        get => _isAddPage;
    }

    [JsonIgnore]
    public Action<PageInfo?> PageChange { get; set; }

    [JsonIgnore]
    public Func<string, int, string, Task> RightButtonAction { get; set; }

    [JsonIgnore]
    public Action<string, string> RenameSaveAction { get; set; }

    /// <summary>
    /// 右键菜单操作功能开关（拖拽写入时关闭）
    /// </summary>
    [JsonIgnore]
    public bool AreContextMenuActionsEnabled
    {
        get => _areContextMenuActionsEnabled;
        set
        {
            // When the flag changes, each gated command is told to query CanExecute again, and
            // commands not yet created are skipped. EditJtProgramIdCommand does not use this flag.
            if (SetProperty(ref _areContextMenuActionsEnabled, value))
            {
                CommandManager.InvalidateRequerySuggested();
                _renamePlayListCommand?.RaiseCanExecuteChanged();
                _copyPlayListCommand?.RaiseCanExecuteChanged();
                _exportPlayListCommand?.RaiseCanExecuteChanged();
                _udiskPlayCommand?.RaiseCanExecuteChanged();
                _deletePlayListCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    private AiProgramDotKind _aiStatusKind;

    /// <summary>
    /// AiBeautify Event.Code 映射的进度点类型，用于图标右上角进度小圆点
    /// </summary>
    [JsonIgnore]
    public AiProgramDotKind AiStatusKind
    {
        get => _aiStatusKind;
        set
        {
            // Both visibilities below are derived from AiStatusKind, so their notifications are
            // raised here. Blue and Wait show the spinner, and any kind except None shows the
            // static dot, so Blue and Wait show both.
            if (SetProperty(ref _aiStatusKind, value))
            {
                RaisePropertyChanged(nameof(AiStatusDotRunningVisibility));
                RaisePropertyChanged(nameof(AiStatusDotVisibility));
            }
        }
    }

    /// <summary>
    /// 运行/排队/等待时显示的旋转小圈
    /// </summary>
    [JsonIgnore]
    public Visibility AiStatusDotRunningVisibility =>
        AiStatusKind == AiProgramDotKind.Blue || AiStatusKind == AiProgramDotKind.Wait
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// 完成（绿点）、失败（红点）时显示的静态小圆点
    /// </summary>
    [JsonIgnore]
    public Visibility AiStatusDotVisibility =>
        AiStatusKind != AiProgramDotKind.None
            ? Visibility.Visible
            : Visibility.Collapsed;

    private AiProgramStatusDto _aiStatusDto;
    [JsonIgnore]
    public AiProgramStatusDto AiStatusDto
    {
        get => _aiStatusDto;
        set => SetProperty(ref _aiStatusDto, value);
    }

    private IReadOnlyDictionary<string, string> _aiStatusTipNames;
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> AiStatusTipNames
    {
        get => _aiStatusTipNames;
        set => SetProperty(ref _aiStatusTipNames, value);
    }

    #region 播放列表右键操作命令绑定（ItemsControl 子项 DataContext 为 ProgramModel，XAML 无法绑定到父 VM，故改为命令实例属性）

    private DelegateCommand<object> _renamePlayListCommand;
    public ICommand RenamePlayListCommand
    {
        get
        {
            // Created on first read and then reused, so the enable switch raises CanExecuteChanged
            // on the same instance the view is bound to.
            return _renamePlayListCommand ?? (_renamePlayListCommand = new DelegateCommand<object>(
                RenamePlayList,
                _ => AreContextMenuActionsEnabled));
        }
    }

    private void RenamePlayList(object obj)
    {
        // Only forwards RENAME with this program's Uuid and Name; the owner performs the rename.
        this.RightButtonAction?.Invoke(Uuid, RENAME, Name);
    }


    private DelegateCommand<object> _copyPlayListCommand;
    public ICommand CopyPlayListCommand
    {
        get
        {
            return _copyPlayListCommand ?? (_copyPlayListCommand = new DelegateCommand<object>(
                CopyPlayList,
                _ => AreContextMenuActionsEnabled));
        }
    }

    private void CopyPlayList(object obj)
    {
        this.RightButtonAction?.Invoke(Uuid, COPY, Name);
    }
    private DelegateCommand<object> _exportPlayListCommand;
    public ICommand ExportPlayListCommand
    {
        get
        {
            return _exportPlayListCommand ?? (_exportPlayListCommand = new DelegateCommand<object>(
                ExportPlayList,
                _ => AreContextMenuActionsEnabled));
        }
    }

    private void ExportPlayList(object obj)
    {
        this.RightButtonAction?.Invoke(Uuid, EXPORT, Name);
    }
    private DelegateCommand<object> _udiskPlayCommand;
    public ICommand UDiskPlayCommand
    {
        get
        {
            return _udiskPlayCommand ?? (_udiskPlayCommand = new DelegateCommand<object>(
                UDiskPlay,
                _ => AreContextMenuActionsEnabled));
        }
    }

    private void UDiskPlay(object obj)
    {
        this.RightButtonAction?.Invoke(Uuid, UDISKPLAY, Name);
    }
    private DelegateCommand<object> _deletePlayListCommand;
    public ICommand DeletePlayListCommand
    {
        get
        {
            return _deletePlayListCommand ?? (_deletePlayListCommand = new DelegateCommand<object>(
                DeletePlayList,
                _ => AreContextMenuActionsEnabled));
        }
    }

    private void DeletePlayList(object obj)
    {
        // Forwards DELETE; the handler set on RightButtonAction performs any removal.
        this.RightButtonAction?.Invoke(Uuid, DELETE, Name);
    }
    private ICommand _editJtProgramIdCommand;
    public ICommand EditJtProgramIdCommand
    {
        get
        {
            // Cached like the others, but it can always execute, so AreContextMenuActionsEnabled
            // does not affect it.
            return _editJtProgramIdCommand ?? (_editJtProgramIdCommand = new DelegateCommand<object>(
                EditJtProgramId, arg => true));
        }
    }

    private void EditJtProgramId(object obj)
    {
        // Forwards EDIT_JTPROGRAMID; JTProgramId itself is not changed here.
        this.RightButtonAction?.Invoke(Uuid, EDIT_JTPROGRAMID, Name);
    }

    #endregion
}
