/*
 * Drives the editor's left-hand component panel. It narrows a shared media collection to image
 * entries for a grid view, and it turns image and text card double-clicks into add-at-center
 * requests sent through the command service. When built from the media list, it follows that
 * list's filtered view. It rebuilds the image view whenever the list replaces its collection or
 * view, and refreshes it whenever the observed view's contents change. Add requests run without
 * being awaited: failures are logged, cancellations are dropped, and Dispose cancels pending ones
 * through a shared lifetime token and detaches every handler.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.UI.Program.AiBeautify.Editor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel.AiBeautify.Editor;

/// <summary>页面编辑器左侧媒体与文本网格的展示模型。</summary>
public sealed class AiBeautifyComponentPanelViewModel : Base.Uitls.Models.ViewModelBase, IDisposable
{
    private readonly IAiBeautifyEditorComponentCommandService _commands;
    private readonly BottomTab.MediaListControlViewModel? _mediaTools;
    /// <summary>
    /// Current source collection; it is replaced by SetMediaItems or when the media list swaps its
    /// collection, and each replacement is followed by a fresh image view.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<Models.DragWidgetItem<Brireria.UI.Program.Models.WidgetMediaStore>> _mediaItems = null!;
    private ICollectionView _imageMediaView = null!;
    /// <summary>
    /// The media list's filtered view whose contents limit which images pass the filter; null lifts
    /// that limit so every image entry shows.
    /// </summary>
    private ICollectionView? _observedMediaView;
    /// <summary>
    /// Its token goes to every add call, and Dispose cancels it so pending calls end.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private bool _disposed;

    /// <summary>初始化素材与文本组件面板。</summary>
    /// <param name="mediaItems">媒体网格共享集合。</param>
    /// <param name="commands">编辑器组件操作适配器。</param>
    public AiBeautifyComponentPanelViewModel(
        ObservableCollection<Models.DragWidgetItem<Brireria.UI.Program.Models.WidgetMediaStore>> mediaItems,
        IAiBeautifyEditorComponentCommandService commands)
    {
        _mediaItems = mediaItems ?? throw new ArgumentNullException(nameof(mediaItems));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _imageMediaView = CreateImageView(_mediaItems);
        // The returned tasks are discarded; this works because ExecuteSafeAsync catches every
        // exception and logs it itself.
        AddImageToCenterCommand = new DelegateCommand<object?>(item => { _ = AddImageToCenterSafeAsync(item); });
        AddTextToCenterCommand = new DelegateCommand<object?>(item => { _ = AddTextToCenterSafeAsync(item); });
    }

    /// <summary>以媒体列表初始化：共享其媒体集合，并跟随其筛选视图与集合的替换。</summary>
    /// <param name="mediaTools">媒体列表（共享其媒体集合与筛选视图）。</param>
    /// <param name="commands">编辑器组件操作适配器。</param>
    public AiBeautifyComponentPanelViewModel(
        BottomTab.MediaListControlViewModel mediaTools,
        IAiBeautifyEditorComponentCommandService commands)
        : this((mediaTools ?? throw new ArgumentNullException(nameof(mediaTools))).MediaItems, commands)
    {
        _mediaTools = mediaTools;
        _mediaTools.PropertyChanged += OnMediaToolsPropertyChanged;
        AttachMediaView(_mediaTools.MediaView);
        // The image view is rebuilt now that it can follow the media list's filtered view.
        _imageMediaView = CreateImageView(_mediaItems);
    }

    /// <summary>旧面板共享的媒体工具。</summary>
    public BottomTab.MediaListControlViewModel? MediaTools => _mediaTools;

    /// <summary>图片网格视图。</summary>
    public ICollectionView ImageMediaView
    {
        get => _imageMediaView;
        private set => SetProperty(ref _imageMediaView, value);
    }

    /// <summary>图片卡片双击命令。</summary>
    public ICommand AddImageToCenterCommand { get; }

    /// <summary>文本卡片双击命令。</summary>
    public ICommand AddTextToCenterCommand { get; }

    /// <summary>组件面板标签页。</summary>
    public IReadOnlyList<AiBeautifyComponentTab> Tabs { get; } = Array.AsReadOnly(new[]
    {
        AiBeautifyComponentTab.Media,
        AiBeautifyComponentTab.Text
    });

    /// <summary>内置文本组件按钮。</summary>
    public IReadOnlyList<AiBeautifyTextComponent> TextComponents { get; } = Array.AsReadOnly(new[]
    {
        AiBeautifyTextComponent.MultilineDefault
    });

    /// <summary>替换媒体集合并重建图片视图。</summary>
    public void SetMediaItems(ObservableCollection<Models.DragWidgetItem<Brireria.UI.Program.Models.WidgetMediaStore>> mediaItems)
    {
        ArgumentNullException.ThrowIfNull(mediaItems);
        if (ReferenceEquals(_mediaItems, mediaItems)) return;
        _mediaItems = mediaItems;
        ImageMediaView = CreateImageView(mediaItems);
    }

    /// <summary>结束绑定并停止正在等待的异步命令。</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_mediaTools is not null) _mediaTools.PropertyChanged -= OnMediaToolsPropertyChanged;
        AttachMediaView(null);
        _lifetimeCts.Cancel();
        _lifetimeCts.Dispose();
    }

    private async Task AddImageToCenterSafeAsync(object? parameter)
    {
        // Only an item wrapping a non-null media entry of image type whose IsExist is true is sent
        // on; anything else, including null, is ignored without logging.
        if (parameter is not Models.DragWidgetItem<Brireria.UI.Program.Models.WidgetMediaStore> { ItemData: { } image } ||
            image.FileExtendType != Base.Utils.Models.Enum.MediaStoreType.IMG || !image.IsExist)
        {
            return;
        }

        await ExecuteSafeAsync(() => _commands.AddImageAsync(
            image,
            HtmlEditorPlacement.Center,
            _lifetimeCts.Token)).ConfigureAwait(false);
    }

    private async Task AddTextToCenterSafeAsync(object? parameter)
    {
        if (parameter is not AiBeautifyTextComponent text) return;
        await ExecuteSafeAsync(() => _commands.AddTextAsync(
            text,
            HtmlEditorPlacement.Center,
            _lifetimeCts.Token)).ConfigureAwait(false);
    }

    /// <summary>
    /// Awaits the command. An unsuccessful result is logged as a warning with its error code,
    /// cancellation is swallowed, and any other exception is logged as an error, so nothing escapes
    /// into the discarded task.
    /// </summary>
    private static async Task ExecuteSafeAsync(Func<Task<HtmlEditorCommandResult>> action)
    {
        try
        {
            var result = await action().ConfigureAwait(false);
            if (!result.Success)
            {
                Base.Log.NLogHelper.LogWarn($"【AiBeautify】【EditorPanels】组件新增失败：{result.ErrorCode}");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Base.Log.NLogHelper.LogError(Base.Log.LogModuleType.AiBeautify, "【AiBeautify】【EditorPanels】组件新增异常。", ex);
        }
    }

    private ICollectionView CreateImageView(IEnumerable mediaItems)
    {
        // Each call makes a new CollectionViewSource with its own filter, so the caller must
        // publish the returned view for the grid to see it.
        var source = new CollectionViewSource { Source = mediaItems };
        source.Filter += OnImageViewFilter;
        return source.View;
    }

    private void OnImageViewFilter(object sender, FilterEventArgs e)
    {
        // An item passes only if it wraps non-null media of image type that is also present in the
        // observed media view; IsExist is not checked here, only when adding.
        e.Accepted = e.Item is Models.DragWidgetItem<Brireria.UI.Program.Models.WidgetMediaStore> item &&
                     item.ItemData is { } media &&
                     media.FileExtendType == Base.Utils.Models.Enum.MediaStoreType.IMG &&
                     IsVisibleInMediaView(item);
    }

    /// <summary>
    /// Enumerates the observed view once for each tested item, so the image grid shows only the
    /// images the media list's current filter lets through.
    /// </summary>
    private bool IsVisibleInMediaView(Models.DragWidgetItem<Brireria.UI.Program.Models.WidgetMediaStore> image)
        => _observedMediaView is null || _observedMediaView.Cast<object>().Contains(image);

    private void AttachMediaView(ICollectionView? mediaView)
    {
        // Returning on the same reference keeps the handler from being attached twice; the old
        // view is detached before the new one is attached, and null only detaches.
        if (ReferenceEquals(_observedMediaView, mediaView)) return;
        if (_observedMediaView is not null)
            _observedMediaView.CollectionChanged -= OnMediaViewCollectionChanged;
        _observedMediaView = mediaView;
        if (_observedMediaView is not null)
            _observedMediaView.CollectionChanged += OnMediaViewCollectionChanged;
    }

    private void OnMediaViewCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Refresh reruns the filter, so the image grid follows the media list's filtering; it is
        // skipped once disposed.
        if (!_disposed) ImageMediaView.Refresh();
    }

    private void OnMediaToolsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property names are ignored. On either replacement, the collection, the observed
        // view and the image view are all taken again from the media list, and the ImageMediaView
        // setter notifies bindings.
        if (_mediaTools is not null && (e.PropertyName == nameof(BottomTab.MediaListControlViewModel.MediaItems)
                                        || e.PropertyName == nameof(BottomTab.MediaListControlViewModel.MediaView)))
        {
            _mediaItems = _mediaTools.MediaItems;
            AttachMediaView(_mediaTools.MediaView);
            ImageMediaView = CreateImageView(_mediaItems);
        }
    }
}
