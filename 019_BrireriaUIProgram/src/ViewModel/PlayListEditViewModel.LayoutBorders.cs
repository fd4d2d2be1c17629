/*
 * Holds the program editor's bindable state and the layout library. Setters for the selected
 * container, page and widget notify the view and trigger refreshes; the page's duration is also
 * exposed to the AI-beautify editor. The page-settings child view model is wired with callbacks,
 * so page switches, additions, deletions, copies and reorders reload the canvas, update the load
 * controller, renumber pages and save. The layout library combines nine built-in percentage
 * layouts with custom layouts kept in a JSON file, which is rewritten on every add or delete.
 * Program switches share `_programLoadSequence` and `_programSwitchLoadInProgress`: a page change
 * bumps the sequence and sets the flag, and the flag is cleared only once the load for the latest
 * sequence has settled.
 */
using Newtonsoft.Json;
using brireria.Core.Device.Model.Device;
using Brireria.Base;
using Brireria.Base.Log;
using Base.MessageCenter;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Program;
using Brireria.Core.Program;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.ProgramCheck.Models;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;
using Brireria.UI.Common;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Converters;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel;
using Brireria.UI.Program.ViewModel.BottomTab;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.Base.Utils.Serialization;
using Brireria.Base.ComBLL.File;
using Brireria.Base.Const;
using Brireria.UI.Common.Converters;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Derived `ImportFailMessage` is re-announced only when `SetProperty` reports a real
        /// change, so bindings to the message refresh together with the task.
        /// </summary>
        public ProgramImportFromDeviceTask ImportTask
        {
            get => _importTask;
            set
            {
                if (SetProperty(ref _importTask, value))
                {
                    RaisePropertyChanged(nameof(ImportFailMessage));
                }
            }
        }
        /// <summary>
        /// Computed on every read from the current task's fail code; with no task, `null` is passed
        /// to the converter.
        /// </summary>
        public string ImportFailMessage => ImportTaskFailCodeToStringConverter.GetLocalizedMessage(ImportTask?.FailCode);

        /// <summary>
        /// 图层
        /// </summary>
        public WidgetContainerData ContainerSelected
        {
            get => containerSelected;
            // Unlike the `SetProperty`-based setters, this one always notifies and calls
            // `RefreshBorder`, even when the same container is assigned again.
            set
            {
                containerSelected = value;
                RaisePropertyChanged(nameof(ContainerSelected));
                RefreshBorder();
            }
        }

        // 当前页时长改变通知
        private event EventHandler? AiBeautifyDurationChanged;
        /// <summary>
        /// Assigning the page that is already selected raises nothing, because `SetProperty`
        /// returns false.
        /// </summary>
        public SceneData SelectedSceneListItem
        {
            get => _selectedSceneListItem;
            set
            {
                if (SetProperty(ref _selectedSceneListItem, value))
                {
                    // 当前页切换，通知时长变化
                    AiBeautifyDurationChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        // IAiBeautifyPageDurationSource 显式接口（无有效时长时为 10s）
        long? IAiBeautifyPageDurationSource.CurrentDurationMilliseconds
        {
            // A missing duration, or one of 0 or less, reads as 10000 ms. For example, Duration 0
            // gives 10000, Duration null gives 10000 and Duration 5000 gives 5000.
            get
            {
                var d = SelectedSceneListItem?.Duration;
                return d.HasValue && d.Value > 0 ? SelectedSceneListItem!.Duration : 10000L;
            }
        }
        /// <summary>
        /// Subscribers added through the interface are attached to the private event, so they are
        /// told whenever `SelectedSceneListItem` changes.
        /// </summary>
        event EventHandler? IAiBeautifyPageDurationSource.DurationChanged
        {
            add  { AiBeautifyDurationChanged += value; }
            remove { AiBeautifyDurationChanged -= value; }
        }
        /// <summary>
        /// Fails with "NO_ACTIVE_PAGE" when no page is selected; otherwise the value is stored as
        /// given. A stored 0 or negative value is later read back through
        /// `CurrentDurationMilliseconds` as 10000.
        /// </summary>
        bool IAiBeautifyPageDurationSource.TrySetDurationMilliseconds(long duration, out string? errorCode)
        {
            if (SelectedSceneListItem == null)
            {
                errorCode = "NO_ACTIVE_PAGE";
                return false;
            }
            SelectedSceneListItem.Duration = duration;
            errorCode = null;
            return true;
        }

        /// <summary>
        /// Callbacks are wired only for a new, non-null instance; assigning the same instance again
        /// does not rewire it.
        /// </summary>
        public WidContainerSettingControlViewModel WidContainerSettingControlViewModel
        {
            get => _widContainerSettingControlViewModel;
            set
            {
                if (SetProperty(ref _widContainerSettingControlViewModel, value) && value != null)
                {
                    SetupWidContainerSettingControlViewModel(value);
                }
            }
        }

        /// <summary>
        /// The getters are lambdas, so the child reads `PlayListModel` and `DeviceModel` at call
        /// time and sees a model replaced later through `OnPlayListModelUpdatedAction`.
        /// </summary>
        private void SetupWidContainerSettingControlViewModel(WidContainerSettingControlViewModel vm)
        {
            vm.GetPlayListModelAction = () => PlayListModel;
            vm.GetDeviceModelAction = () => DeviceModel;

            // Marks a program switch as in progress and bumps the load sequence, so any load that
            // captured the old sequence is reported stale by `IsStaleProgramLoad`. `Task.Yield`
            // returns control to the caller before pending file loads are cancelled. Returning
            // true lets the page change go ahead.
            vm.BeforePageChangeAsync = async (pageInfo, ct) =>
            {
                _programSwitchLoadInProgress = true;
                Interlocked.Increment(ref _programLoadSequence);
                await Task.Yield();
                await ProgramBll.Instance.CancelAllLoadingFilesAsync();
                return true;
            };

            // Cached export images are dropped, since they belonged to the previous page. If the
            // page's Uuid is not in the program (index -1), nothing is loaded.
            vm.OnPageChangedAction = (pageInfo) =>
            {
                ExportImageList = null;
                // The chosen page is loaded onto the canvas, as when the program is opened at that page.
                var index = SceneIndexOf(pageInfo?.Uuid);
                if (index >= 0)
                {
                    LoadParams(PlayListModel, index);
                }
            };

            // Registers an empty load entry for the new page at its index so the load controller's
            // page list lines up with the program, then renumbers the page labels.
            vm.OnPageAddedAction = (sceneUuid, index) =>
            {
                LoadController.Instance.AddNullMulityLoadFile(IndexFrom.PlayList, PlayListModel.Uuid, sceneUuid, index);
                UpdatePageIndexColorAsync();
            };

            // Drops the deleted page's load entry; the removed entry is discarded, then labels are
            // renumbered so no gap remains.
            vm.OnPageDeletedAction = (sceneUuid) =>
            {
                LoadController.Instance.RemoveMulityLoadFile(IndexFrom.PlayList, PlayListModel.Uuid, sceneUuid, out _);
                UpdatePageIndexColorAsync();
            };

            // Registers a load entry for the copied page by its Uuid and renumbers labels so the
            // copy gets its own serial number.
            vm.OnPageCopiedAction = (pageUuid) =>
            {
                LoadController.Instance.AddMulityLoadFile(IndexFrom.PlayList, PlayListModel.Uuid, pageUuid);
                UpdatePageIndexColorAsync();
            };

            //设置当前节目的设备关联使用了什么类型的节目 
            vm.UpdateDeviceRelatedProgramsAction = (oldType, newType) => UpdateDeviceRelatedProgramsType(oldType, newType);

            // Cached export images follow page order, so they are cleared before the selected
            // index is re-read.
            vm.OnPageOrderChangedAction = () =>
            {
                ExportImageList = null;
                // The selected page moved with the drag: its new place is the index the editor
                // reads (CurrentSceneIndex, the template apply, the resolution reload).
                var selectedIndex = SceneIndexOf(SelectedSceneListItem?.Uuid);
                if (selectedIndex >= 0)
                {
                    _selectSceneIndex = selectedIndex;
                }
                UpdatePageIndexColorAsync();
                // The new order is saved with the program at once, as every page edit is.
                SaveData(false);
            };

            // 插件修改了播放列表时同步回当前 ViewModel，避免 SaveData() 保存旧数据
            vm.OnPlayListModelUpdatedAction = (updatedModel) => PlayListModel = updatedModel;
        }

        /// <summary>
        /// 页在当前节目中的序号（按 Uuid）；无节目或无此页时为 -1
        /// </summary>
        private int SceneIndexOf(Guid? sceneUuid)
        {
            // `FirstOrDefault` yields null when no page has this Uuid, and `IndexOf(null)` then
            // gives -1, the same value returned when the Uuid or the program is null.
            return sceneUuid == null || PlayListModel == null ? -1 : PlayListModel.SceneItems.IndexOf(PlayListModel.SceneItems.FirstOrDefault(s => s.Uuid == sceneUuid));
        }

        /// <summary>
        /// 页增删、复制或调序后，按页列表的当前顺序重排页序号（页标号的显示），在 UI 线程上执行
        /// </summary>
        private Task UpdatePageIndexColorAsync()
        {
            // Nothing is renumbered when the settings view model or its page list is not set yet.
            var pages = WidContainerSettingControlViewModel?.CurrentPages;
            if (pages == null)
            {
                return Task.CompletedTask;
            }

            // Numbers are 1-based, in list order: after moving the third of three pages to the
            // front, the labels read 1, 2, 3 again. Callers in this class do not await the
            // returned task.
            return Brireria.Base.Threading.UiDispatcherProvider.InvokeAsync(() =>
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    pages[i].SerialNumber = i + 1;
                }
            });
        }

        /// <summary>
        /// 页改动后更新设备的关联节目（仅写本地数据库）：sn 为当前设备，playListUuid 为当前节目
        /// </summary>
        private void UpdateDeviceRelatedProgramsType(string sn, string playListUuid)
        {
            // Both strings are passed unchanged to `PlayListService`.
            global::BLL.Program.PlayListService.Instance.UpdateDeviceRelatedProgram(sn, playListUuid);
        }

        /// <summary>
        /// 选中的封装单元
        /// </summary>
        public WidgetData SelectedWidgetItem
        {
            get => _selectedWidget;
            set
            {
                // `SelectWidgetChanged` runs only when the widget really changes; re-selecting the
                // same widget does nothing.
                if (_selectedWidget != value && SetProperty(ref _selectedWidget, value))
                {
                    SelectWidgetChanged(_selectedWidget);
                }
            }
        }

        /// <summary>
        /// 用户自定义布局
        /// </summary>
        public bool IsUserCustomerLayout
        {
            get => _isUserCustomerLayout;
            set
            {
                _isUserCustomerLayout = value;
                // Parses as `((value && count == 0) || count > 0) ? false : true`. Containers
                // present gives false. Zero containers with a custom layout gives false. Zero
                // containers without one gives true. No page or no container list makes both
                // comparisons false, which gives true.
                IsShowNoWid = value && SelectedSceneListItem?.Page?.WidgetContainers?.Count == 0 || SelectedSceneListItem?.Page?.WidgetContainers?.Count > 0 ? false : true;
                RaisePropertyChanged(nameof(IsUserCustomerLayout));
            }
        }
        /// <summary>
        /// 显示空状态
        /// </summary>
        public bool IsShowNoWid
        {
            get => _isShowNoWid;
            set
            {
                _isShowNoWid = value;
                RaisePropertyChanged(nameof(IsShowNoWid));
            }
        }
        /// <summary>
        /// 加载UserControl当前页
        /// </summary>
        public UserControl CurrentControl
        {
            get => _currentControl;
            set
            {
                _currentControl = value;
                RaisePropertyChanged(nameof(CurrentControl));
            }
        }

        /// <summary>
        /// 媒体库Tab是否显示
        /// </summary>
        public bool MediumVisibility
        {
            get => _mediumVisibility;
            set
            {
                _mediumVisibility = value;
                RaisePropertyChanged(nameof(MediumVisibility));
            }
        }

        /// <summary>
        /// 媒体库是否具备添加素材权限
        /// </summary>
        public bool MediumImportVisibility
        {
            get => _mediumImportVisibility;
            set
            {
                _mediumImportVisibility = value;
                RaisePropertyChanged(nameof(MediumImportVisibility));
            }
        }

        /// <summary>
        /// 没有添加素材按钮
        /// </summary>
        public bool NoFindMediumVisibility
        {
            get => _noFindMediumVisibility;
            set
            {
                _noFindMediumVisibility = value;
                RaisePropertyChanged(nameof(NoFindMediumVisibility));
            }
        }

        /// <summary>
        /// 是否显示画布
        /// </summary>
        public bool CanvasPanelVisibility
        {
            get => _canvasPanelVisibility;
            set
            {
                _canvasPanelVisibility = value;
                RaisePropertyChanged(nameof(CanvasPanelVisibility));
            }
        }

        /// <summary>
        /// 外边的布局库标题显示
        /// </summary>
        public bool LayoutHeaderVisibility
        {
            get => _layoutHeaderVisibility;
            set
            {
                _layoutHeaderVisibility = value;
                RaisePropertyChanged(nameof(LayoutHeaderVisibility));
            }
        }

        /// <summary>
        /// 媒体库标题显示
        /// </summary>
        public bool MediumHeaderVisibility
        {
            get => _mediumHeaderVisibility;
            set
            {
                _mediumHeaderVisibility = value;
                RaisePropertyChanged(nameof(MediumHeaderVisibility));
            }
        }

        /// <summary>
        /// 布局库
        /// </summary>
        public ObservableCollection<LayoutBorderModel> CustomLayoutBorders
        {
            get => customLayoutBorders;
            set
            {
                customLayoutBorders = value;
                RaisePropertyChanged(nameof(CustomLayoutBorders));
            }
        }

        /// <summary>
        /// 布局库增删时执行的动作
        /// </summary>
        public Action<LayoutBorderModel, bool> AddLayoutBorderAction { set;get; }

        /// <summary>
        /// 添加布局里执行的动作
        /// </summary>
        public Action AfterLayoutBorderAction { set; get; }

        /// <summary>
        /// 初始化QT
        /// </summary>
        public Action InitQtAction { set; get; }

        /// <summary>
        /// 统一初始化
        /// </summary>
        private void InitDefalutLayoutBorder()
        {
            // Clearing first keeps repeated calls from duplicating presets. Nine entries are added
            // in this order: no regions, full screen, two columns, two rows, three columns, three
            // rows, a 2×2 grid, four columns and four rows. Values are percentages of the canvas,
            // and the thirds use 33.33 and 66.67, so their widths total 99.99.
            DefautLayoutBorders.Clear();
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>() { }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>() {
                    new LayoutBorder(){ PercentX=0 ,PercentY=0,PercentHeight=100,PercentWidth=100}
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX=0 ,PercentY=0,PercentHeight=100,PercentWidth=50},
                    new LayoutBorder(){ PercentX=50 ,PercentY=0,PercentHeight=100,PercentWidth=50}
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX=0 ,PercentY=0,PercentHeight=50,PercentWidth=100},
                     new LayoutBorder(){ PercentX=0 ,PercentY=50,PercentHeight=50,PercentWidth=100}
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                     new LayoutBorder(){ PercentX=0 ,PercentY=0,PercentHeight=100,PercentWidth=33.33},
                     new LayoutBorder(){ PercentX=33.33 ,PercentY=0,PercentHeight=100,PercentWidth=33.33},
                     new LayoutBorder(){ PercentX=66.67 ,PercentY=0,PercentHeight=100,PercentWidth=33.33}
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX=0 ,PercentY=0,PercentHeight=33.33,PercentWidth=100},
                    new LayoutBorder(){ PercentX=0 ,PercentY=33.33,PercentHeight=33.33,PercentWidth=100},
                    new LayoutBorder(){ PercentX=0 ,PercentY=66.67,PercentHeight=33.33,PercentWidth=100}
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                     new LayoutBorder(){ PercentX=0 ,PercentY=0,PercentHeight=50,PercentWidth=50},
                     new LayoutBorder(){ PercentX=50 ,PercentY=0,PercentHeight=50,PercentWidth=50},
                     new LayoutBorder(){ PercentX=0 ,PercentY=50,PercentHeight=50,PercentWidth=50},
                     new LayoutBorder(){ PercentX=50 ,PercentY=50,PercentHeight=50,PercentWidth=50}
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX=0 ,PercentY=0,PercentHeight=100,PercentWidth=25},
                    new LayoutBorder(){ PercentX=25 ,PercentY=0,PercentHeight=100,PercentWidth=25},
                    new LayoutBorder(){ PercentX=50 ,PercentY=0,PercentHeight=100,PercentWidth=25},
                    new LayoutBorder(){ PercentX=75 ,PercentY=0,PercentHeight=100,PercentWidth=25}
                }
            });
            DefautLayoutBorders.Add(new LayoutBorderModel()
            {
                LayoutBorders = new List<LayoutBorder>()
                {
                    new LayoutBorder(){ PercentX=0,PercentY=0 ,PercentHeight=25,PercentWidth=100},
                    new LayoutBorder(){ PercentX=0,PercentY=25 ,PercentHeight=25,PercentWidth=100},
                    new LayoutBorder(){ PercentX=0,PercentY=50 ,PercentHeight=25,PercentWidth=100},
                    new LayoutBorder(){ PercentX=0,PercentY=75 ,PercentHeight=25,PercentWidth=100},
                }
            });
        }

        /// <summary>
        /// 初始化自定义布局
        /// </summary>
        public void InitCustomLayoutBorder()
        {
            // A fresh collection is assigned and announced before anything is read, so earlier
            // custom layouts are dropped and the list stays empty when the file is missing.
            CustomLayoutBorders = new ObservableCollection<LayoutBorderModel>();

            //进入编辑界面再去处理相应布局数据
            string path = Config.CommonFolderHelper.LayoutBorderPath;
            if (!File.Exists(path))
                return;

            // Reading and parsing go through `TaskAsyncHelper.Run`. The second delegate receives
            // the parsed list. A blank file yields null, and then nothing is added or announced.
            TaskAsyncHelper.Run(() =>
            {
                var text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text))
                    return null;
                return iJsonConvert.DeserializeObject<List<LayoutBorderModel>>(text);
            },
            (List<LayoutBorderModel> list) =>
               {
                   if (list != null)
                   {
                       // Each loaded layout is added to the collection and then announced with
                       // true, the same flag used when one layout is saved by hand.
                       CustomLayoutBorders.TryAddAll<LayoutBorderModel>(list);
                       foreach (var item in list)
                       {
                           AddLayoutBorderAction?.Invoke(item, true);
                       }
                   }
               }, false);
        }

        /// <summary>
        /// 添加到布局库里
        /// </summary>
        /// <param name="data"></param>
        public void AddToLayoutBorders(SceneData data)
        {
            // Returns early when there is no program, no page, or a page without containers, so an
            // empty layout is never saved.
            if (PlayListModel == null || data?.Page.WidgetContainers == null || 0 == data.Page.WidgetContainers.Count)
                return;

            // An empty name means the dialog was cancelled or failed, and nothing is saved.
            var name = SetLayoutName();
            if (string.IsNullOrWhiteSpace(name))
                return;

            var width = PlayListModel.Width;
            var height = PlayListModel.Height;

            // Each container becomes one region, in container order.
            List<LayoutBorder> layoutBorders = data.Page.WidgetContainers.Select(item =>
              {
                  // Only the width string is checked for "%". That single test decides whether all
                  // four numbers are copied as percentages or converted from pixels against the
                  // program's width and height.
                  if (item.Layout.width.Contains("%"))
                  {
                      return new LayoutBorder()
                      {
                          PercentWidth = item.Layout.widthNum,
                          PercentHeight = item.Layout.heightNum,
                          PercentX = item.Layout.xNum,
                          PercentY = item.Layout.yNum
                      };
                  }
                  else
                  {
                      return new LayoutBorder()
                      {
                          PercentWidth = item.Layout.widthNum / width * 100,
                          PercentHeight = item.Layout.heightNum / height * 100,
                          PercentX = item.Layout.xNum / width * 100,
                          PercentY = item.Layout.yNum / height * 100
                      };
                  }

              }).ToList();

            var model = new LayoutBorderModel()
            {
                Name = name,
                LayoutBorders = layoutBorders
            };

            // The new layout is appended and announced with true. The whole collection is then
            // written back to the same file `InitCustomLayoutBorder` reads, as indented JSON.
            CustomLayoutBorders.Add(model);
            AddLayoutBorderAction?.Invoke(model, true);
            File.WriteAllText(Config.CommonFolderHelper.LayoutBorderPath, iJsonConvert.SerializeObject(CustomLayoutBorders, JsonSerMode.Indented));
        }

        /// <summary>
        /// 添加自定义布局命名
        /// </summary>
        /// <returns></returns>
        private static string SetLayoutName()
        {
            // The suggested name is the localized "template" text followed by the local time as 14
            // digits, down to the second.
            string name = ResourceDictionaryManager.GetResource("PlayList_Module", "模板") + DateTime.Now.ToString("yyyyMMddHHmmss"); ;
            string resName = string.Empty;
            // The prompt is owned by the main window and sized to its current actual size.
            var promptbox = new GeneralPromptBox()
            {
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.CanResize,
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight
            };
            // If the prompt's `DataContext` is not this view model, no callback is set, `resName`
            // stays empty and the caller saves nothing.
            if (promptbox.DataContext is GeneralPromptBoxViewModel viewModel)
            {
                viewModel.Title = ResourceDictionaryManager.GetResource("Text_Savet_Layout", "保存布局");
                viewModel.SecondTitle = ResourceDictionaryManager.GetResource("PlayList_LayoutName", "布局名称");
                viewModel.SecondHeadVisibility = true;
                viewModel.TextBoxText = name;
                // Only Positive keeps the edited text. Every other result, including values not
                // listed, yields an empty name.
                viewModel.CallBack = new Action<GeneralPromptBoxResultType>((res) =>
                {
                    switch (res)
                    {
                        case GeneralPromptBoxResultType.Positive:
                            {
                                resName = viewModel.TextBoxText;
                                break;
                            }
                        case GeneralPromptBoxResultType.Negative:
                        case GeneralPromptBoxResultType.Error:
                        case GeneralPromptBoxResultType.Cancel:
                        default:
                            {
                                resName = string.Empty;
                                break;
                            }
                    }
                });
            }
            // `ShowDialog` is modal, so this method returns only after the prompt closes, with
            // `resName` holding whatever the callback set.
            promptbox.ShowDialog();

            return resName;
        }

        /// <summary>
        /// 从布局库里删除
        /// </summary>
        /// <param name="name"></param>
        public void DeleteFromLayoutBorders(string name)
        {
            // Both guards return before anything is logged or written.
            if (CustomLayoutBorders.Count==0)
                return;

            if (string.IsNullOrWhiteSpace(name))
                return;

            bool tag = false;
            LayoutBorderModel deleteitem = null;
            // Names are compared with `string.Equals`, which is ordinal and case-sensitive. Only
            // the first layout with that name is removed.
            for (int i = 0; i < CustomLayoutBorders.Count; i++)
            {
                if (CustomLayoutBorders[i].Name.Equals(name))
                {
                    deleteitem = CustomLayoutBorders[i];
                    CustomLayoutBorders.RemoveAt(i);
                    tag = true;
                    break;
                }
            }
            // Every delete attempt that passes the guards is logged, whether a match was found or
            // not.
            NLogHelper.LogInfo(Base.Log.LogModuleType.Program, $"删除自定义布局 name={name} count={CustomLayoutBorders.Count} matched={tag}");
            if (!tag)
                return;

            // Announced with false to mark a removal, then the remaining collection replaces the
            // file's content.
            AddLayoutBorderAction?.Invoke(deleteitem, false);
            File.WriteAllText(Config.CommonFolderHelper.LayoutBorderPath, iJsonConvert.SerializeObject(CustomLayoutBorders, JsonSerMode.Indented));
        }

        /// <summary>
        /// Border绘制命令
        /// </summary>
        public ICommand BorderDrawCommand { get; set; }

        /// <summary>
        /// Border绘制命令
        /// </summary>
        /// <param name="obj"></param>
        public void OnBorderDraw(object obj)
        {
            // `AfterLayoutBorderAction` runs even when nothing was saved (a cancelled prompt or a
            // page without containers), because `AddToLayoutBorders` reports no result.
            AddToLayoutBorders(SelectedSceneListItem);
            AfterLayoutBorderAction?.Invoke();
        }

        /// <summary>
        /// 消息订阅
        /// </summary>
        public void SubscribeEvent()
        {
            // Results of the publish check arrive under this message name and are handled by
            // `OnCheckedWidgetContainerAction`.
            MessageCenter.Instance.Subscribe("PublishCheckMessage", OnCheckedWidgetContainerAction);
        }

        private void OnCheckedWidgetContainerAction(object sender, MessageEventArgs message)
        {
            // Other payload types are ignored. Only media-not-exist errors change containers.
            if (message.Data is not ObservableCollection<PageErrorData> pageErrors)
                return;

            foreach (var item in pageErrors)
            {
                // Only errors for media that cannot be located are applied; the page's other error
                // types are skipped.
                var widgetErrors = item.Errors.Where(x => x.PublishErrorType == PublishErrorType.MediaCannotLocated);
                foreach (var widgetError in widgetErrors)
                {
                    UpdateContainerErrorData(widgetError);
                }
            }
        }

        private void UpdateContainerErrorData(global::Brireria.Core.Program.ProgramCheck.Models.ErrorContent errorInfo)
        {
            // `isErrorRelated` is cleared while containers are being marked and set again once all
            // matching errors for this entry are handled.
            isErrorRelated = false;

            // Only error entries for the currently selected container are applied; errors on other
            // containers are not marked here.
            foreach (var widgetErrorInfo in errorInfo.ErrorDataLists.Where(
                         y =>  y.WidgetContainerUuid == ContainerSelected?.Uuid))
            {
                var widgetData = ContainerSelected?.Contents.Widgets.Where(t => t.Uuid == widgetErrorInfo.WidgetUuid).FirstOrDefault();
                if (widgetData != null)
                {
                    // The widget's preview switches to the deleted-media image.
                    widgetData.ShowPic = "/UI.Resource;component/Image/Light/Program/DeleteMedia.png";

                    var widgetMedia = FileItems.FirstOrDefault(n => n.FilePath == widgetErrorInfo.FilePath);
                    // The media library item is reset only when its file is missing on disk at
                    // this moment, so a file restored since the check keeps its state.
                    if (widgetMedia != null && !File.Exists(widgetMedia.FilePath))
                    {
                        widgetMedia.IsExist = false;
                        widgetMedia.IsProcessed = false;
                        widgetMedia.IsLoadcompleted = false;
                        widgetMedia.IsVisDurationTime = false;
                    }
                }
            }

            isErrorRelated = true;
        }

        /// <summary>
        /// `BeforePageChangeAsync` increments the sequence on every switch. A load that captured 3
        /// while the counter is now 4 is stale and should not apply its result.
        /// </summary>
        private static bool IsStaleProgramLoad(int requestSequence, int currentSequence)
        {
            return requestSequence != currentSequence;
        }

        /// <summary>
        /// Prefers the page being left. With three pages, `_selectSceneIndex` 1 and `targetIndex`
        /// 2, page 1 is returned. With `_selectSceneIndex` 5 (out of range), `targetIndex` 2 gives
        /// page 2. When both are out of range, `captureIndex` stays at `targetIndex` and the
        /// selected page is returned. An empty program returns the selected page too.
        /// </summary>
        private SceneData ResolveThumbnailCaptureScene(int targetIndex, out int captureIndex)
        {
            captureIndex = targetIndex;
            if (PlayListModel?.SceneItems == null || PlayListModel.SceneItems.Count == 0)
            {
                return SelectedSceneListItem;
            }

            if (targetIndex != _selectSceneIndex &&
                _selectSceneIndex >= 0 &&
                _selectSceneIndex < PlayListModel.SceneItems.Count)
            {
                captureIndex = _selectSceneIndex;
            }
            else if (targetIndex >= 0 && targetIndex < PlayListModel.SceneItems.Count)
            {
                captureIndex = targetIndex;
            }

            if (captureIndex >= 0 && captureIndex < PlayListModel.SceneItems.Count)
            {
                return PlayListModel.SceneItems[captureIndex];
            }

            return SelectedSceneListItem;
        }

        /// <summary>
        /// `leavingPage` is true when the target differs from the recorded selection, the case in
        /// which `ResolveThumbnailCaptureScene` chooses the old page.
        /// </summary>
        private void LogThumbnailCaptureResolve(int targetIndex, int captureIndex, SceneData? captureScene)
        {
            NLogHelper.LogInfo(LogModuleType.Program,
                $"LoadParamsAsync 缩略图目标解析 targetIndex={targetIndex} _selectSceneIndex={_selectSceneIndex} " +
                $"captureIndex={captureIndex} captureUuid={captureScene?.Uuid} selectedSceneUuid={SelectedSceneListItem?.Uuid} " +
                $"leavingPage={targetIndex != _selectSceneIndex}");
        }

        /// <summary>
        /// Without an application dispatcher, the flag is cleared at once, but only if no newer
        /// switch has started. Otherwise the clear is queued at `ApplicationIdle`, behind pending
        /// dispatcher work, and skipped if the sequence moved on meanwhile. For example, a
        /// completed request 4 leaves the flag set once the counter reads 5.
        /// </summary>
        private void ScheduleProgramSwitchLoadSettled(int completedRequestSequence)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                // `Volatile.Read` sees the latest value written by `Interlocked.Increment` in
                // `BeforePageChangeAsync`.
                if (completedRequestSequence == Volatile.Read(ref _programLoadSequence))
                {
                    _programSwitchLoadInProgress = false;
                }
                return;
            }

            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (completedRequestSequence != Volatile.Read(ref _programLoadSequence))
                {
                    return;
                }

                _programSwitchLoadInProgress = false;
                NLogHelper.LogDebug("节目测试：节目切换加载收尾(ApplicationIdle)，允许 SaveData 更新设备关联");
            }));
        }
    }
}
