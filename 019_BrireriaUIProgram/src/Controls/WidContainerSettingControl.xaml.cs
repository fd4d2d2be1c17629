/*
 * Edits the background-music list of the page selected in a PlayListEditViewModel: the user
 * imports MP3 files up to a cap of five, deletes entries after a confirmation dialog, sets a play
 * policy, and clicks page borders to switch pages. UserControl_Loaded copies the view model from
 * DataContext into _vm, and _vm stays null until then. The list handlers reach the list through
 * _vm.SelectedSceneListItem.Page.Border.AudioListData. After a change they renumber entries with
 * UpdateIndex, refresh durations with SetDurationTime and Utils.RecalculatePageDurationCalcOnly,
 * and save through SaveData(true, false). Durations of imported files are measured on a background
 * task and written back on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.Base.Log;
using UserControl = System.Windows.Controls.UserControl;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.ViewModel;
using Brireria.Base.Utils.Helper;
using PageInfo = Brireria.UI.Program.Models.PageInfo;
using System.IO;
using System.Windows.Threading;
using Config;
using Border = System.Windows.Controls.Border;

namespace Brireria.UI.Program.Controls;

/// <summary>
///WidContainerSettingControl.xaml 的交互逻辑
/// </summary>
public partial class WidContainerSettingControl : UserControl
    {
        #region Field

        /// <summary>
        /// Defaults to true; nothing in this code-behind reads the value.
        /// </summary>
        public static readonly DependencyProperty IsEnableProperty = DependencyProperty.Register(
            nameof(IsEnable),
            typeof(bool),
            typeof(WidContainerSettingControl),
            new PropertyMetadata(true));

        /// <summary>
        /// Static, so every instance of this control shares one dialog and the folder it remembers
        /// from the last import.
        /// </summary>
        private static System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();

        #endregion Field

        #region Constructor

        public WidContainerSettingControl()
        {
            // The resource references are set after InitializeComponent because btn_add and
            // btn_delete exist only once the XAML has loaded. A resource reference makes the
            // button content follow later changes to the resource dictionary.
            InitializeComponent();
            // 按钮图片为空白占位，按钮以文字显示其操作
            btn_add.SetResourceReference(ContentProperty, "PlayList_MusicAdd");
            btn_delete.SetResourceReference(ContentProperty, "PlayList_MusicDel");
        }

        #endregion Constructor

        #region Properties

        public bool IsEnable
        {
            get => (bool)GetValue(IsEnableProperty);
            set => SetValue(IsEnableProperty, value);
        }

        #endregion Properties

        #region  Event Handlers



        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var audioData = _vm?.SelectedSceneListItem?.Page.Border.AudioListData;

            // curCount starts at the current list size and is checked against the cap of five. For
            // example, with 3 entries and 4 files selected, two files are added, btn_add is
            // disabled when the count reaches 5, and the loop breaks on the third file.
            int curCount = audioData == null ? 0 : audioData.audioList.Count();

            // Falls back to the Desktop when no folder is remembered yet or the remembered folder
            // has since been removed.
            if (string.IsNullOrWhiteSpace(openFileDialog.InitialDirectory) || !Directory.Exists(openFileDialog.InitialDirectory))
            {
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            openFileDialog.FileName = "";
            openFileDialog.FilterIndex = 1;
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "MP3 |*.mp3";
            var rest = openFileDialog.ShowDialog();
            if (rest == System.Windows.Forms.DialogResult.OK)
            {
                int count = 0;
                // Remembers the folder of the first selected file for the next import.
                openFileDialog.InitialDirectory = Path.GetDirectoryName(openFileDialog.FileName);
                foreach (string item in openFileDialog.FileNames)
                {
                    if (curCount == 5)
                    {
                        break;
                    }
                    // A file that throws is logged and skipped, and the loop goes on with the next
                    // file. curCount and count grow only for files that were added.
                    try
                    {
                        #region 添加音乐数据

                        var detail = new AudioDetail
                        {
                            name = Path.GetFileNameWithoutExtension(item),
                        };
                        // The stored copy is named md5 plus the original extension. dataSource
                        // keeps only that name, and originalDataSource keeps the full path of the
                        // copy.
                        string md5 = item.GetMD5WithFilePath();
                        string extension = Path.GetExtension(item);

                        var dstFile = CommonFolderHelper.GetAudioPath(md5 + extension);
                        FileManager.CopyFile(item, dstFile);

                        detail.dataSource = md5 + extension;
                        detail.originalDataSource = dstFile;
                        FileManager.CopyFile(detail.originalDataSource, CommonFolderHelper.GetAudioPath(detail.dataSource));
                        audioData?.audioList.Add(detail);
                        curCount++;
                        count++;
                        if (curCount == 5)
                        {
                            btn_add.IsEnabled = false;
                        }
                        #endregion
                    }
                    catch (Exception exception)
                    {
                        NLogHelper.LogError("导入音频", exception);
                    }
                    // Runs after every attempted file, including one that failed.
                    btn_delete.IsEnabled = true;
                }
                #region 埋点
                // Tracks only when at least one file was added and the playlist has a non-blank
                // name.
                if (count > 0)
                {

                    if (!string.IsNullOrWhiteSpace(_vm?.PlayListModel?.Name))
                    {
                        ProgramEditTrackingHelper.Track(MediaTypeManagerOperationType.AddMusic, _vm.PlayListModel.Name,
                          _vm.SelectedSceneListItem?.Page?.Name ?? string.Empty);
                    }
                }
                #endregion
                // Starts whenever the dialog returned OK, even if no file was added. ffmpeg runs
                // off the UI thread, and only the measured values are handed back to the
                // dispatcher.
                TaskAsyncHelper.RunAsync(() =>
                {
                    AudioHelper ffmepeg = new AudioHelper();
                    List<(string key, int dur)> li = new List<(string key, int dur)>();
                    // ToList takes a snapshot, so the UI thread can change the live list while
                    // durations are measured.
                    foreach (var item in _vm?.SelectedSceneListItem?.Page.Border.AudioListData.audioList.ToList() ?? new())
                    {
                        // The key pairs Index and name, for example "2-intro", and the duration is
                        // converted to milliseconds.
                        li.Add(($"{item.Index}-{item.name}", ffmepeg.GetMP3DurationByffmpeg(item.originalDataSource).ConverteToMillSecond()));
                    }
                    
                    // Results are applied through the dispatcher so the list items change on the
                    // UI thread.
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        foreach (var entry in li)
                        {
                            // Matches by the same key. If two entries share both index and name,
                            // only the first one gets the duration.
                            var it = _vm?.SelectedSceneListItem?.Page.Border.AudioListData.audioList
                                .FirstOrDefault(x => entry.key == $"{x.Index}-{x.name}");
                            if (it != null)
                            {
                                it.duration = entry.dur;
                            }
                        }
                        // Recomputes the total only after the measured durations have been written
                        // into the items.
                        audioData?.SetDurationTime();

                        if (_vm?.SelectedSceneListItem != null)
                        {
                            Utils.RecalculatePageDurationCalcOnly(_vm.SelectedSceneListItem, _vm.ProgramType == ProgramType.Advertise);
                        }
                        _vm?.SaveData(true, false);
                    });
                    _vm?.SaveData(true, false);

                });
                // Runs on the UI thread right after the task is started, not after it finishes.
                UpdateIndex();
            }
        }

        /// <summary>
        /// Numbers entries from 1 in list order. After the second of three entries is deleted, the
        /// remaining two become 1 and 2.
        /// </summary>
        private void UpdateIndex()
        {
            var audioData = _vm?.SelectedSceneListItem?.Page.Border.AudioListData;

            if (audioData is null)
            {
                return;
            }
            else
            {
                int index = 1;
                foreach (var item in audioData.audioList)
                {
                    item.Index = index++;
                }
            }  
        }

        private PlayListEditViewModel _vm = null;

        private void btn_delete_Click(object sender, RoutedEventArgs e)
        {
            // Each row's delete button has that row's AudioDetail as its DataContext.
            var detail = (AudioDetail)((sender as System.Windows.Controls.Button).DataContext);

            if (detail == null)
            {
                return;
            }
            DialogWindow dialog = new DialogWindow(true);
            if (dialog.DataContext is DialogBoxViewModel dialogBoxViewModel)
            {
                dialogBoxViewModel.SetDialogType(DialogType.Warning);

                dialogBoxViewModel.Content = string.Format(ResourceDictionaryManager.GetResource("PlayList_Delete") ?? "", "\"" + detail?.name + "\"");

                dialogBoxViewModel.TipsVisibility = Visibility.Visible;
                // Nothing is removed until the user confirms. Closing the dialog any other way
                // leaves the list unchanged.
                dialogBoxViewModel.ConfirmCallback = () =>
                {
                    var audioData = _vm?.SelectedSceneListItem?.Page.Border.AudioListData;
                    audioData?.audioList.Remove(detail);
                    // Re-enabled because a removal always drops the count below the cap.
                    btn_add.IsEnabled = true;
                    if (audioData.audioList.Count == 0)
                    {
                        btn_delete.IsEnabled = false;
                        audioData.audioList.Clear();
                    }
                    // Duration total, page duration and indices are refreshed in that order before
                    // saving, so the save sees the final values.
                    audioData.SetDurationTime();

                    if (_vm?.SelectedSceneListItem != null)
                    {
                        Utils.RecalculatePageDurationCalcOnly(_vm.SelectedSceneListItem, _vm.ProgramType == ProgramType.Advertise);
                    }
                    UpdateIndex();
                    _vm.SaveData(true,false);
                };
                dialog.ShowDialog();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Every other handler depends on _vm, which is assigned only here.
            _vm = this.DataContext as PlayListEditViewModel;
            if (_vm is null)
            {
                return;
            }
            if (_vm.SelectedSceneListItem is null)
            {
                return;
            }
            // Only disables btn_add when the list is already full. Otherwise the button keeps its
            // current state.
            if (_vm.SelectedSceneListItem.Page.Border.AudioListData.audioList.Count==5)
            {
                btn_add.IsEnabled= false;
            }
            var newAudioData = _vm.SelectedSceneListItem.Page.Border.AudioListData;
            UpdateIndex();
            // Durations and page length are recalculated on every load but not saved here.
            newAudioData.SetDurationTime();
            Utils.RecalculatePageDurationCalcOnly(_vm.SelectedSceneListItem, _vm.ProgramType == ProgramType.Advertise);
        }

        private void Order_Click(object sender, RoutedEventArgs e)
        {
            // Writes the policy only when the selected item, its page and its border all exist.
            if (_vm?.SelectedSceneListItem != null&&_vm.SelectedSceneListItem.Page!= null&&_vm.SelectedSceneListItem.Page.Border!=null)
            {
                _vm.SelectedSceneListItem.Page.Border.AudioListData.playPolicy = "RANDOM";
                _vm.SaveData(true, false);
            }
        }

        private void Random_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as Order_Click, followed by the same save.
            if (_vm?.SelectedSceneListItem != null&&_vm.SelectedSceneListItem.Page!=null&&_vm.SelectedSceneListItem.Page.Border!=null)
            {
                _vm.SelectedSceneListItem.Page.Border.AudioListData.playPolicy = "ORDER";
                _vm.SaveData(true, false);

            }

        }

        private void durationSet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while _vm is unset, for example when the selection changes before Loaded has
            // run.
            if (_vm is null || _vm.SelectedSceneListItem is null)
            {
                return;
            }

            Utils.RecalculatePageDurationCalcOnly(_vm.SelectedSceneListItem, _vm.ProgramType == ProgramType.Advertise);
            _vm.SaveData(true, false);
            
        }

        /// <summary>
        /// 页面名称框失去焦点：编辑区视图模型以框中文字重命名选中页面（框的 Tag 为该页面）
        /// </summary>
        private void PageName_LostFocus(object sender, RoutedEventArgs e)
        {
            _vm?.LostFocusCommand.Execute(sender);
        }

        private async void border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Caught here because an exception escaping an async void handler goes to the
            // dispatcher, not to any caller.
            try
            {
                if ((sender as Border)?.DataContext is not PageInfo pageInfo || _vm is null)
                {
                    return;
                }

                // A missing WidContainerSettingControlViewModel counts as a refused selection.
                // ConfigureAwait(true) resumes on the UI thread, so the event args are used there.
                if (!await (_vm.WidContainerSettingControlViewModel?.SelectPageAsync(pageInfo) ?? Task.FromResult(false))
                        .ConfigureAwait(true))
                {
                    return;
                }

                // Handled is set only after the selection reports success.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Editor, "HTML 编辑器页面切换门禁失败", ex);
            }
        }

        #endregion
    }
