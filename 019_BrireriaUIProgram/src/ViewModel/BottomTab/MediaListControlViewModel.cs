/*
 * Backs the media library tab: it loads picture, video, GIF and Office files from the media store
 * table into MediaItems. A ListCollectionView filters them by image-only, type, ticked resolutions
 * and name, and sorts them by one chosen key. A filter change only calls Refresh on that view,
 * while a new item list needs a new view, so OnRefreshList replaces both together. Importing adds
 * table rows and list items and rebuilds the resolution choices; deleting reverses this after a
 * confirmation dialog. Checked state is kept on both the list item and its data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.Win32;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Base.Utils.Models.Enum;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.DataAccess;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// 媒体库页签：素材列表（来自媒体库表），按类型、分辨率、名称筛选与排序，导入与删除
    /// </summary>
    public class MediaListControlViewModel : AbsTabWidgetListControlViewModel
    {
        /// <summary>
        /// Longest edge in pixels passed to the thumbnail generators for pictures, GIFs and video
        /// frames.
        /// </summary>
        private const int ThumbnailMaxSize = 360;

        /// <summary>媒体库里列出的文件类型</summary>
        private static readonly List<MediaStoreType> MediaTypes = new()
        {
            MediaStoreType.PICTURE,
            MediaStoreType.VIDEO,
            MediaStoreType.GIF,
            MediaStoreType.WORD,
            MediaStoreType.EXCEL,
            MediaStoreType.PPT,
            MediaStoreType.PDF,
        };

        /// <summary>
        /// Starts empty so the constructor can build MediaView before the first OnRefreshList.
        /// </summary>
        private ObservableCollection<DragWidgetItem<WidgetMediaStore>> _mediaItems = new();
        /// <summary>
        /// Always a view over the current _mediaItems; it is replaced whenever that collection is
        /// replaced.
        /// </summary>
        private ICollectionView _mediaView;
        private bool _isImageOnly;
        private string _searchText;
        private MediaStoreType? _selectedMediaType;
        /// <summary>
        /// Never null: it is set from SortList[0] in the constructor and afterwards replaced only
        /// by a non-null SortCommand argument.
        /// </summary>
        private SortModel _selectedSort;
        private ICommand _importCommand;
        private ICommand _deleteItemCommand;
        private ICommand _mediumResolutionsCommand;
        private ICommand _sortCommand;
        private ICommand _mediaTypeCommand;

        /// <summary>
        /// The selected sort must be set before CreateMediaView, because ApplySort reads
        /// SelectedSort's key and direction.
        /// </summary>
        public MediaListControlViewModel()
        {
            SortList = new ObservableCollection<SortModel>
            {
                new SortModel(nameof(WidgetMediaStore.ImportTime), SortType.Desc),
                new SortModel(nameof(WidgetMediaStore.ImportTime)),
                new SortModel(nameof(WidgetMediaStore.FileName)),
                new SortModel(nameof(WidgetMediaStore.FileName), SortType.Desc),
                new SortModel(nameof(WidgetMediaStore.FileSize)),
                new SortModel(nameof(WidgetMediaStore.FileSize), SortType.Desc),
            };
            // 默认最新导入在前
            _selectedSort = SortList[0];
            Resolutions = new ObservableCollection<ResolutionItem>();
            MediaView = CreateMediaView(_mediaItems);
        }

        /// <summary>媒体库全部素材</summary>
        public ObservableCollection<DragWidgetItem<WidgetMediaStore>> MediaItems
        {
            get => _mediaItems;
            private set => SetProperty(ref _mediaItems, value);
        }

        /// <summary>筛选、排序后的视图</summary>
        public ICollectionView MediaView
        {
            get => _mediaView;
            private set => SetProperty(ref _mediaView, value);
        }

        /// <summary>滚动到选中项（由列表控件提供）</summary>
        public Action OnScrollToSelectedItem { get; set; }

        /// <summary>滚动到顶部（由列表控件提供）</summary>
        public Action OnScrollToTop { get; set; }

        /// <summary>导入对话框的文件已导入（文档页签经同一导入，借此重新加载）</summary>
        public event Action Imported;

        /// <summary>只显示图片</summary>
        public bool IsImageOnly
        {
            get => _isImageOnly;
            set
            {
                // Refreshes only when SetProperty reports a change.
                if (SetProperty(ref _isImageOnly, value))
                {
                    RefreshView();
                }
            }
        }

        /// <summary>按名称搜索</summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Every change to the text refilters the whole view and scrolls back to the top.
                if (SetProperty(ref _searchText, value))
                {
                    RefreshView();
                }
            }
        }

        /// <summary>类型筛选，null 为全部</summary>
        public MediaStoreType? SelectedMediaType
        {
            get => _selectedMediaType;
            // Changed only through MediaTypeCommand, which also refreshes the view.
            private set => SetProperty(ref _selectedMediaType, value);
        }

        /// <summary>类型菜单项（null 为全部）</summary>
        public IReadOnlyList<MediaStoreType?> MediaTypeList { get; } =
            new List<MediaStoreType?> { null }.Concat(MediaTypes.Select(x => (MediaStoreType?)x)).ToList();

        /// <summary>
        /// A fixed set of six key and direction pairs, built in the constructor.
        /// </summary>
        public ObservableCollection<SortModel> SortList { get; }

        /// <summary>
        /// Changed only through SortCommand, which also re-sorts the view.
        /// </summary>
        public SortModel SelectedSort
        {
            get => _selectedSort;
            private set => SetProperty(ref _selectedSort, value);
        }

        /// <summary>分辨率筛选项（弹窗里的勾选框），未勾选任何项时不按分辨率筛选</summary>
        public ObservableCollection<ResolutionItem> Resolutions { get; }

        /// <summary>分辨率勾选框点过，弹窗关闭时需要重新筛选</summary>
        public bool IsClickRes { get; set; }

        /// <summary>
        /// Opens the file picker; the command argument is ignored.
        /// </summary>
        public ICommand ImportCommand => _importCommand ??= new DelegateCommand<object>(_ => OnImport());

        /// <summary>删除素材：参数为右键的素材项</summary>
        public ICommand DeleteItemCommand => _deleteItemCommand ??= new DelegateCommand<object>(item =>
        {
            // Anything other than a media item is ignored; a single item still goes through the
            // confirmation dialog.
            if (item is DragWidgetItem<WidgetMediaStore> mediaItem)
            {
                DeleteItems(new List<DragWidgetItem<WidgetMediaStore>> { mediaItem });
            }
        });

        /// <summary>分辨率弹窗关闭：按勾选的分辨率重新筛选</summary>
        public ICommand MediumResolutionsCommand => _mediumResolutionsCommand ??= new DelegateCommand<object>(_ =>
        {
            // Closing the popup without ticking anything skips the refresh. The flag is reset, so
            // the next close needs a new click before it refilters.
            if (!IsClickRes)
            {
                return;
            }

            IsClickRes = false;
            RefreshView();
        });

        public ICommand SortCommand => _sortCommand ??= new DelegateCommand<SortModel>(sort =>
        {
            // Picking a null sort, or the current one again, does nothing, so the list isn't
            // scrolled to the top for no reason.
            if (sort == null || sort.Equals(SelectedSort))
            {
                return;
            }

            SelectedSort = sort;
            ApplySort();
        });

        public ICommand MediaTypeCommand => _mediaTypeCommand ??= new DelegateCommand<MediaStoreType?>(type =>
        {
            // Null shows all types; the view refreshes even if the same type is picked again.
            SelectedMediaType = type;
            RefreshView();
        });

        /// <summary>
        /// 从媒体库表重新加载素材，补生成缺失的图片缩略图
        /// </summary>
        public override void OnRefreshList()
        {
            // If the query fails, the previous items and view stay as they were.
            var stores = MediaStoreDB.Instance.QueryMediaStoreListsByType(MediaTypes);
            if (stores == null)
            {
                NLogHelper.LogError("媒体库加载失败");
                return;
            }

            var items = new ObservableCollection<DragWidgetItem<WidgetMediaStore>>();
            foreach (var store in stores.Where(x => x != null))
            {
                // Any missing thumbnail is generated for each row, synchronously, before the item
                // is listed.
                EnsureThumbnail(store);
                items.Add(new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, store));
            }

            // The list and its view are swapped together, because the old view still points at the
            // old collection.
            MediaItems = items;
            MediaView = CreateMediaView(items);
            // Resolution choices are rebuilt from the new items; ticks stay on values that still
            // exist.
            RefreshResolutions();
        }

        /// <summary>
        /// 导入一个文件到媒体库；同一文件已在库中时返回库中的素材。可在后台线程调用。
        /// </summary>
        public override WidgetMediaStore ImportFile(string path)
        {
            // An empty or missing path returns null without any message.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            var fileType = FileHelper.GetFileType(path, false);
            // Types outside MediaTypes show the unsupported message and return null.
            if (!MediaTypes.Contains(fileType))
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaNoSupport"), ResultType.Failed);
                return null;
            }

            var store = WidgetMediaStore.CreateByFile(path, fileType == MediaStoreType.VIDEO);
            // Duplicates are found by GuidStr, first in the loaded list and then in the table.
            // Either way the existing record is returned and nothing new is stored.
            var existing = MediaItems.FirstOrDefault(x => x.ItemData.GuidStr == store.GuidStr)?.ItemData;
            if (existing != null || MediaStoreDB.Instance.IsExist(store))
            {
                return existing ?? MediaStoreDB.Instance.QueryMediaStoreList(store.GuidStr);
            }

            // The hash, size and thumbnail are computed only for new files, after the duplicate
            // check.
            store.Md5 = FileManager.GetMD5WithFilePath(path);
            if (fileType == MediaStoreType.PICTURE || fileType == MediaStoreType.GIF)
            {
                (store.Width, store.Height) = ImageHelper.GetIntResolution(path);
                // The resolution text has the form "width*height"; for example, 1920 and 1080 give
                // "1920*1080", the form the resolution filter compares against.
                store.Resolution = store.Width + "*" + store.Height;
            }
            else if (fileType == MediaStoreType.VIDEO)
            {
                // 视频导入时读取时长与尺寸，读完才可添加到屏幕；读不到时为异常视频
                var (duration, width, height) = new VideoHelper().GetVideoInfoByffmpeg(path);
                (store.Width, store.Height, store.DurationTimeNum) = (width, height, duration.ConverteToMillSecond());
                store.Resolution = store.Width + "*" + store.Height;
                store.IsProcessed = false;
                store.IsLoadcompleted = true;
            }
            // The thumbnail is made before the row is saved, so its path is stored with the
            // record.
            EnsureThumbnail(store);

            // On failure the file is not added to the list, and the caller gets null.
            if (!MediaStoreDB.Instance.AddMediaStore(store))
            {
                NLogHelper.LogError($"媒体库导入失败 path={path}");
                return null;
            }

            // List changes go through the UI dispatcher because this method may run off the UI
            // thread.
            UiDispatcherProvider.Invoke(() =>
            {
                MediaItems.Add(new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, store));
                RefreshResolutions();
            });
            return store;
        }

        /// <summary>框选开始前清除上次的选中</summary>
        public void InitFileItemChecked()
        {
            // Covers every item, including those hidden by the filter.
            foreach (var item in MediaItems)
            {
                SetChecked(item, false);
            }
        }

        public void ClearSelection()
        {
            // Same effect as InitFileItemChecked: every item is unchecked.
            InitFileItemChecked();
        }

        /// <summary>列表选中项变化：选中的勾上，其余取消</summary>
        public void SetFileItemValue(List<AbsDragWidgetItem> selectedItems)
        {
            foreach (var item in MediaItems)
            {
                // Every item, visible or not, is set; items missing from selectedItems are
                // unchecked.
                SetChecked(item, selectedItems.Contains(item));
            }
        }

        /// <summary>全选当前显示的素材</summary>
        public void SelectAll()
        {
            // Only items that pass the current filter are checked; hidden items keep their state.
            foreach (var item in MediaView.Cast<DragWidgetItem<WidgetMediaStore>>())
            {
                SetChecked(item, true);
            }
        }

        /// <summary>Delete 键：删除选中的素材</summary>
        public void DeleteKey()
        {
            // Reads the list item's flag; SetChecked keeps it equal to the data's flag.
            var checkedItems = MediaItems.Where(x => x.IsChecked).ToList();
            if (checkedItems.Count > 0)
            {
                DeleteItems(checkedItems);
            }
        }

        private void OnImport()
        {
            // The same pattern string serves as both the filter's label and its pattern in the
            // "label|pattern" form.
            var extensions = "*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.gif;*.mp4;*.avi;*.mov;*.mkv;*.wmv;*.flv;*.mpg;*.mpeg;*.ts;*.m4v;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.pdf";
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = ResourceDictionaryManager.GetResource("Program_EditImport"),
                Filter = extensions + "|" + extensions,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Clears earlier checks so that only files from this import end up checked.
            InitFileItemChecked();
            foreach (var path in dialog.FileNames)
            {
                var store = ImportFile(path);
                // Matched by reference, so only a returned store that is itself in MediaItems gets
                // checked; a null result matches nothing.
                var item = MediaItems.FirstOrDefault(x => ReferenceEquals(x.ItemData, store));
                if (item != null)
                {
                    SetChecked(item, true);
                }
            }

            // Raised once per dialog, whether or not any file was added.
            Imported?.Invoke();
            OnScrollToSelectedItem?.Invoke();
        }

        private void DeleteItems(List<DragWidgetItem<WidgetMediaStore>> items)
        {
            var dialog = new DialogWindow(true);
            if (dialog.DataContext is not DialogBoxViewModel vm)
            {
                return;
            }

            vm.SetDialogType(DialogType.YesNoType);
            // One item names the file in the prompt; several items use a general message.
            vm.Content = items.Count == 1
                ? string.Format(ResourceDictionaryManager.GetResource("Program_DeleteTip1"), items[0].ItemData.FileName)
                : ResourceDictionaryManager.GetResource("Program_DeleteTip3");
            vm.ConfirmCallback = () =>
            {
                // Each item is deleted on its own; a failure is logged and that item stays in the
                // list.
                foreach (var item in items)
                {
                    if (MediaStoreDB.Instance.DeleteMediaStore(item.ItemData))
                    {
                        MediaItems.Remove(item);
                    }
                    else
                    {
                        NLogHelper.LogError($"媒体库删除失败 uuid={item.ItemData.GuidStr}");
                    }
                }

                // Rebuilt so that resolutions no file has anymore drop out of the filter.
                RefreshResolutions();
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
            };
            dialog.ShowDialog();
        }

        private ICollectionView CreateMediaView(ObservableCollection<DragWidgetItem<WidgetMediaStore>> items)
        {
            // FilterMedia reads the current filter properties each time this view refreshes.
            var view = new ListCollectionView(items) { Filter = FilterMedia };
            ApplySort(view);
            return view;
        }

        private bool FilterMedia(object obj)
        {
            // Items without data are always hidden.
            if (obj is not DragWidgetItem<WidgetMediaStore> { ItemData: { } store })
            {
                return false;
            }

            // Image-only hides GIFs and videos too, since only PICTURE passes.
            if (IsImageOnly && store.FileExtendType != MediaStoreType.PICTURE)
            {
                return false;
            }

            if (SelectedMediaType != null && store.FileExtendType != SelectedMediaType)
            {
                return false;
            }

            // With nothing ticked, every resolution passes; otherwise the store's text must
            // exactly equal one ticked value.
            var checkedResolutions = Resolutions.Where(x => x.IsChecked).Select(x => x.Content).ToList();
            if (checkedResolutions.Count > 0 && !checkedResolutions.Contains(store.Resolution))
            {
                return false;
            }

            // Case-insensitive substring match under the current culture. An empty search shows
            // everything, and a null file name counts as empty.
            return string.IsNullOrEmpty(SearchText) ||
                   (store.FileName ?? string.Empty).Contains(SearchText, StringComparison.CurrentCultureIgnoreCase);
        }

        private void ApplySort()
        {
            // Scrolls to the top only for a user's sort change, not when a new view is built.
            ApplySort(MediaView);
            OnScrollToTop?.Invoke();
        }

        private void ApplySort(ICollectionView view)
        {
            // DeferRefresh makes the clear and the add trigger a single refresh instead of two.
            using (view.DeferRefresh())
            {
                view.SortDescriptions.Clear();
                // The path goes through ItemData, e.g. "ItemData.FileSize". Asc maps to Ascending
                // and every other value to Descending.
                view.SortDescriptions.Add(new SortDescription(
                    nameof(DragWidgetItem<WidgetMediaStore>.ItemData) + "." + SelectedSort.SortKey,
                    SelectedSort.SortType == SortType.Asc ? ListSortDirection.Ascending : ListSortDirection.Descending));
            }
        }

        private void RefreshView()
        {
            // Runs FilterMedia again over every item.
            MediaView.Refresh();
            OnScrollToTop?.Invoke();
        }

        /// <summary>分辨率筛选项跟随素材变化，已勾选的保持勾选</summary>
        private void RefreshResolutions()
        {
            // Ticked values are remembered by text before the clear, then ticked again if they
            // still occur.
            var checkedResolutions = Resolutions.Where(x => x.IsChecked).Select(x => x.Content).ToList();
            Resolutions.Clear();
            // Empty values and "0*0" are left out and duplicates collapse. The rest sort as
            // strings, so "1280*720" comes before "720*480".
            foreach (var resolution in MediaItems
                         .Select(x => x.ItemData.Resolution)
                         .Where(x => !string.IsNullOrEmpty(x) && x != "0*0")
                         .Distinct()
                         .OrderBy(x => x))
            {
                Resolutions.Add(new ResolutionItem { Content = resolution, IsChecked = checkedResolutions.Contains(resolution) });
            }
        }

        /// <summary>图片/GIF/视频缺少缩略图时生成（媒体登记时只记下路径；视频取首帧）</summary>
        private static void EnsureThumbnail(WidgetMediaStore store)
        {
            // Skips other types, files that no longer exist, and stores whose thumbnail file is
            // already on disk.
            if ((store.FileExtendType != MediaStoreType.PICTURE && store.FileExtendType != MediaStoreType.GIF &&
                 store.FileExtendType != MediaStoreType.VIDEO) ||
                !store.IsExist || File.Exists(store.ThumbnailPath))
            {
                return;
            }

            try
            {
                // Videos go through VideoHelper's ffmpeg call and images through ImageHelper; both
                // use the ThumbnailMaxSize limit.
                store.ThumbnailPath = store.FileExtendType == MediaStoreType.VIDEO
                    ? new VideoHelper().GetThumbnailByffmpeg(store.FilePath, ThumbnailMaxSize)
                    : ImageHelper.GetThumbnail(store.FilePath, TimeSpan.Zero, ThumbnailMaxSize, ThumbnailMaxSize);
                store.IsProcessed = false;
                store.IsLoadcompleted = true;
            }
            catch (Exception ex)
            {
                // After a failure the store keeps its old thumbnail path and flags.
                NLogHelper.LogError($"生成素材缩略图失败 path={store.FilePath}", ex);
            }
        }

        private static void SetChecked(DragWidgetItem<WidgetMediaStore> item, bool isChecked)
        {
            // Both the list item and its data carry a checked flag; keeping them equal lets other
            // code read either one.
            item.IsChecked = isChecked;
            item.ItemData.IsChecked = isChecked;
        }
    }
}
