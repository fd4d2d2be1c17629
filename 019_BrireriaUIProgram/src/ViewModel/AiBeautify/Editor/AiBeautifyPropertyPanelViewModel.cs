/*
 * Backs the editor's right-hand property panel with two selection snapshots: a confirmed one
 * pushed in by the editor, and an editing one that the text, font, size and color setters change.
 * Each accepted edit replaces the editing snapshot and raises EditingSelectionChanged with its
 * kind. ConfirmEditingSelection and RollbackEditingSelection copy one snapshot onto the other.
 * Delete, replace-image and text-flush requests leave as events for the host, which reports
 * progress back through SetDeleting and SetReplacing. Page duration goes through the duration
 * adapter, and image previews resolve against the roots set by SetPageRoot.
 */
using Brireria.UI.Program.AiBeautify.Editor;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Program.ViewModel.AiBeautify.Editor;

/// <summary>编辑器右侧属性面板展示模型。</summary>
public sealed class AiBeautifyPropertyPanelViewModel : Base.Uitls.Models.ViewModelBase, IDisposable
{
    /// <summary>
    /// Last state the editor confirmed; ConfirmEditingSelection copies the editing snapshot into it
    /// and RollbackEditingSelection restores the editing snapshot from it.
    /// </summary>
    private AiBeautifyEditorSelection _confirmedSelection = AiBeautifyEditorSelection.None;
    private AiBeautifyEditorSelection _editingSelection = AiBeautifyEditorSelection.None;
    private readonly DelegateCommand<object?> _deleteCommand;
    private readonly DelegateCommand<object?> _replaceImageCommand;
    /// <summary>
    /// Local copy of the adapter's duration, written only from DurationAdapter.CurrentDuration.
    /// </summary>
    private TimeSpan _pageDuration;
    private bool _isDeleting;
    private bool _isReplacing;
    private string? _lastErrorCode;
    /// <summary>
    /// Full paths or null; _resourceRoot falls back to _pageRoot and is the directory that resolved
    /// preview paths must stay inside.
    /// </summary>
    private string? _pageRoot;
    private string? _resourceRoot;
    private bool _disposed;

    /// <summary>初始化属性面板。</summary>
    public AiBeautifyPropertyPanelViewModel(
        IAiBeautifyPageDurationAdapter durationAdapter,
        ICollectionView? fontItems = null)
    {
        DurationAdapter = durationAdapter ?? throw new ArgumentNullException(nameof(durationAdapter));
        // Without a supplied view, the shared font list of CustomFontManager is used.
        FontItems = fontItems ?? Core.Program.Helper.CustomFontManager.Instance.FontListView;
        _pageDuration = DurationAdapter.CurrentDuration;
        DurationAdapter.DurationChanged += OnDurationChanged;
        // Delete needs any selection and replace needs an image selection, each disabled while its
        // own operation runs; SetDeleting and SetReplacing re-raise these checks.
        _deleteCommand = new DelegateCommand<object?>(_ => DeleteRequested?.Invoke(this, EventArgs.Empty),
            _ => HasSelection && !IsDeleting);
        _replaceImageCommand = new DelegateCommand<object?>(_ => ReplaceImageRequested?.Invoke(this, EventArgs.Empty),
            _ => IsImageSelected && !IsReplacing);
    }

    /// <summary>当前页面时长适配器。</summary>
    public IAiBeautifyPageDurationAdapter DurationAdapter { get; }
    /// <summary>终端字体集合。</summary>
    public ICollectionView FontItems { get; }
    public string? GetFontPath(string? fontFamily)
    {
        return FindFontItem(fontFamily)?.FontPath;
    }

    private Models.TerminalFontInfo? FindFontItem(string? fontFamily)
    {
        if (string.IsNullOrWhiteSpace(fontFamily)) return null;
        // Matches FontFamilyName case-insensitively against the items the view yields; a blank
        // name or no match gives null.
        return FontItems.Cast<object?>().OfType<Models.TerminalFontInfo>().FirstOrDefault(item =>
            string.Equals(item.FontFamilyName, fontFamily, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>已确认的编辑器选中状态。</summary>
    public AiBeautifyEditorSelection ConfirmedSelection
    {
        get => _confirmedSelection;
        private set => SetProperty(ref _confirmedSelection, value);
    }

    /// <summary>编辑中的临时属性。</summary>
    public AiBeautifyEditorSelection EditingSelection
    {
        get => _editingSelection;
        private set
        {
            // Editing-level properties are raised only when SetProperty reports a change.
            if (SetProperty(ref _editingSelection, value)) RaiseEditingPropertiesChanged();
        }
    }

    /// <summary>是否存在选中元素。</summary>
    public bool HasSelection => EditingSelection.ElementType != AiBeautifyEditorElementType.None;

    /// <summary>是否选中图片。</summary>
    public bool IsImageSelected => EditingSelection.ElementType == AiBeautifyEditorElementType.Image;

    /// <summary>是否选中文本。</summary>
    public bool IsTextSelected => EditingSelection.ElementType == AiBeautifyEditorElementType.Text;

    /// <summary>
    /// Resource keys for the panel title; null when nothing is selected.
    /// </summary>
    public string? TitleResourceKey => EditingSelection.ElementType switch
    {
        AiBeautifyEditorElementType.Image => "PlayList_Edit_Pic",
        AiBeautifyEditorElementType.Text => "PlayList_Text",
        _ => null
    };

    public string? DisplayName => EditingSelection.DisplayName;
    public string? ImagePreviewPath => ResolveImagePreviewPath(EditingSelection.ImageSource);
    public string? ImageThumbnailPath
    {
        get
    {
        // Computed on every read. A 360 by 360 thumbnail is requested, and the preview path itself
        // is returned when the helper gives an empty path or throws.
        var sourcePath = ImagePreviewPath;
        if (string.IsNullOrEmpty(sourcePath)) return sourcePath;
        try
        {
            var thumbnailPath = Base.Utils.Helper.ImageHelper.GetThumbnail(sourcePath, TimeSpan.Zero, 360, 360);
            return string.IsNullOrEmpty(thumbnailPath) ? sourcePath : thumbnailPath;
        }
        catch
        {
            return sourcePath;
        }
    }
    }
    public string? CurrentFontName => EditingSelection.FontFamily;
    public Models.TerminalFontInfo? SelectedFont
    {
        get => FindFontItem(EditingSelection.FontFamily);
        // Only a different family, compared case-insensitively, is passed on, and the
        // EditingFontFamily setter then applies it only to a text selection.
        set { if (value is not null && !string.Equals(value.FontFamilyName, EditingSelection.FontFamily, StringComparison.OrdinalIgnoreCase)) EditingFontFamily = value.FontFamilyName; }
    }
    /// <summary>
    /// Null text is stored as an empty string.
    /// </summary>
    public string? EditingText { get => EditingSelection.Text; set => UpdateEditingSelection(EditingSelection with { Text = value ?? string.Empty }, AiBeautifyPropertyChangeKind.Text); }
    public string? EditingFontFamily { get => EditingSelection.FontFamily; set { if (!string.IsNullOrWhiteSpace(value)) UpdateEditingSelection(EditingSelection with { FontFamily = value }, AiBeautifyPropertyChangeKind.FontFamily); } }
    public double? EditingFontSize
    {
        get => EditingSelection.FontSize;
        set
        {
            // Null, zero, negative, NaN and infinite sizes are ignored.
            if (!value.HasValue || value.Value <= 0 || !double.IsFinite(value.Value)) return;
            // Rounded half away from zero, then clamped: 12.5 becomes 13, 7.4 becomes 7 and then
            // 8, and 600 becomes 512.
            var normalized = Math.Clamp(Math.Round(value.Value, MidpointRounding.AwayFromZero), 8d, 512d);
            UpdateEditingSelection(EditingSelection with { FontSize = normalized }, AiBeautifyPropertyChangeKind.FontSize);
        }
    }
    public string? EditingTextColor
    {
        get => EditingSelection.TextColor;
        set { if (!string.IsNullOrWhiteSpace(value)) UpdateEditingSelection(EditingSelection with { TextColor = value }, AiBeautifyPropertyChangeKind.TextColor); }
    }

    public System.Windows.Media.SolidColorBrush? EditingTextColorBrush
    {
        // Each read builds a new frozen brush; a color that cannot be parsed gives null.
        get => TryParseCssColor(EditingTextColor ?? string.Empty, out var color) ? FrozenBrush(color) : null;
        set
        {
            if (value is null) return;
            var c = value.Color;
            // Written as #RRGGBBAA with alpha last, e.g. opaque red gives #FF0000FF;
            // TryParseCssColor reverses this order when reading it back.
            EditingTextColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}";
        }
    }

    private static bool TryParseCssColor(string value, out System.Windows.Media.Color color)
    {
        color = default;
        var normalized = value.Trim();
        if (normalized.StartsWith('#'))
        {
            try
            {
                // A nine-character value is taken as #RRGGBBAA and rotated into the #AARRGGBB
                // order the converter reads, e.g. #FF000080 becomes #80FF0000, red at half alpha;
                // other lengths are passed through unchanged.
                var hex = normalized.Length == 9 ? "#" + normalized.Substring(7, 2) + normalized.Substring(1, 6) : normalized;
                color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                return true;
            }
            catch (FormatException) { return false; }
        }

        if (!normalized.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase)) return false;
        // Takes everything after the first parenthesis, drops closing parentheses and splits on
        // commas; either prefix accepts three or four parts, and each color part must be an
        // integer from 0 to 255.
        var parts = normalized[(normalized.IndexOf('(') + 1)..].TrimEnd(')').Split(',');
        if (parts.Length is < 3 or > 4
            || !byte.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var red)
            || !byte.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var green)
            || !byte.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var blue)) return false;
        byte alpha = 255;
        if (parts.Length == 4)
        {
            if (!float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rawAlpha)
                || rawAlpha < 0) return false;
            // Alpha is a 0 to 1 fraction clamped to 1 and scaled; rgba(255, 0, 0, 0.5) gives 0.5 ×
            // 255 = 127.5, which rounds to 128, while a negative alpha fails the parse.
            alpha = (byte)Math.Round(Math.Clamp(rawAlpha, 0f, 1f) * 255);
        }

        color = System.Windows.Media.Color.FromArgb(alpha, red, green, blue);
        return true;
    }

    private static System.Windows.Media.SolidColorBrush FrozenBrush(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // A frozen brush is read-only and can be used from any thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>当前页面播放时长。</summary>
    public TimeSpan PageDuration
    {
        get => _pageDuration;
        set
        {
            if (_pageDuration == value) return;
            // The stored value is taken back from the adapter rather than from value, so it holds
            // whatever duration the adapter actually kept.
            if (DurationAdapter.TrySetDuration(value, out var errorCode))
            {
                LastErrorCode = null;
                SetProperty(ref _pageDuration, DurationAdapter.CurrentDuration);
            }
            else
            {
                LastErrorCode = errorCode;
                // On rejection the field keeps its old value, and raising the event makes bindings
                // re-read it and show the old duration again.
                RaisePropertyChanged(nameof(PageDuration));
            }
        }
    }

    /// <summary>最近的时长或素材错误码。</summary>
    public string? LastErrorCode
    {
        get => _lastErrorCode;
        private set => SetProperty(ref _lastErrorCode, value);
    }

    /// <summary>素材替换操作是否正在执行。</summary>
    public bool IsReplacing
    {
        get => _isReplacing;
        private set => SetProperty(ref _isReplacing, value);
    }

    /// <summary>删除操作是否正在执行。</summary>
    public bool IsDeleting
    {
        get => _isDeleting;
        private set => SetProperty(ref _isDeleting, value);
    }

    /// <summary>删除命令。</summary>
    public ICommand DeleteCommand => _deleteCommand;

    /// <summary>替换图片命令。</summary>
    public ICommand ReplaceImageCommand => _replaceImageCommand;

    /// <summary>请求删除当前选中元素。</summary>
    public event EventHandler? DeleteRequested;

    /// <summary>请求替换当前选中图片。</summary>
    public event EventHandler? ReplaceImageRequested;

    /// <summary>请求刷新源页面富文本编辑器中的文本。</summary>
    public event EventHandler? FlushTextRequested;

    /// <summary>编辑中的文本属性变化。</summary>
    public event EventHandler<AiBeautifyPropertyChangedEventArgs>? EditingSelectionChanged;

    /// <summary>应用编辑器确认的选中状态。</summary>
    public void ApplyConfirmedSelection(AiBeautifyEditorSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        var normalized = NormalizeFontSize(selection);
        // A confirmation for the text element being edited updates only the confirmed snapshot, so
        // edits still in progress in EditingSelection are not overwritten by the echo.
        if (IsSameTextElementEcho(normalized))
        {
            ConfirmedSelection = normalized;
            return;
        }

        ConfirmedSelection = normalized;
        EditingSelection = normalized;
        // Element-level flags, title, preview paths and command states are raised here, because
        // the EditingSelection setter raises only the text-edit properties.
        RaiseSelectionPropertiesChanged();
    }

    private bool IsSameTextElementEcho(AiBeautifyEditorSelection incoming)
    {
        return incoming.ElementType == AiBeautifyEditorElementType.Text
               && EditingSelection.ElementType == AiBeautifyEditorElementType.Text
               && string.Equals(incoming.ElementId, EditingSelection.ElementId, StringComparison.Ordinal);
    }

    private static AiBeautifyEditorSelection NormalizeFontSize(AiBeautifyEditorSelection selection)
    {
        // Only text selections with a positive size are rounded, half away from zero with no
        // clamp: 12.5 becomes 13; the same instance is returned when the size is already whole.
        if (selection.ElementType != AiBeautifyEditorElementType.Text
            || selection.FontSize is not > 0) return selection;
        var rounded = Math.Round(selection.FontSize.Value, MidpointRounding.AwayFromZero);
        return selection.FontSize == rounded ? selection : selection with { FontSize = rounded };
    }

    /// <summary>设置编辑器页面根解析图片预览。</summary>
    /// <param name="pageRoot">页面根目录。</param>
    /// <param name="resourceRoot">终端资源上下文根目录；未提供时使用页面根。</param>
    public void SetPageRoot(string? pageRoot, string? resourceRoot = null)
    {
        _pageRoot = NormalizeRoot(pageRoot);
        // Blank roots become null, and a missing resource root falls back to the page root.
        _resourceRoot = NormalizeRoot(resourceRoot) ?? _pageRoot;
        RaisePropertyChanged(nameof(ImagePreviewPath));
        RaisePropertyChanged(nameof(ImageThumbnailPath));
    }

    private static string? NormalizeRoot(string? root)
        => string.IsNullOrWhiteSpace(root) ? null : Path.GetFullPath(root);

    /// <summary>请求宿主把当前编辑器富文本区刷新到 State。</summary>
    public void RequestTextFlush()
    {
        // Raised only for a text selection; otherwise nothing happens.
        if (IsTextSelected) FlushTextRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>保存编辑中的属性为已确认属性。</summary>
    public void ConfirmEditingSelection() => ConfirmedSelection = EditingSelection;

    /// <summary>放弃编辑中的属性并恢复已确认属性。</summary>
    public void RollbackEditingSelection()
    {
        EditingSelection = ConfirmedSelection;
        RaiseSelectionPropertiesChanged();
    }

    /// <summary>设置替换图片执行状态。</summary>
    public void SetReplacing(bool value)
    {
        // Unlike the private IsReplacing setter, this also re-evaluates the replace command's
        // can-execute check.
        if (SetProperty(ref _isReplacing, value)) _replaceImageCommand.RaiseCanExecuteChanged();
    }

    /// <summary>设置删除执行状态。</summary>
    public void SetDeleting(bool value)
    {
        if (SetProperty(ref _isDeleting, value)) _deleteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>释放资源并取消时长变化订阅。</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DurationAdapter.DurationChanged -= OnDurationChanged;
        // The panel disposes the adapter passed to it when that adapter is disposable.
        if (DurationAdapter is IDisposable disposable) disposable.Dispose();
    }

    private void UpdateEditingSelection(AiBeautifyEditorSelection selection, AiBeautifyPropertyChangeKind kind)
    {
        // Edits are dropped unless a text element is being edited, so the text setters never
        // change an image or empty selection.
        if (EditingSelection.ElementType != AiBeautifyEditorElementType.Text) return;
        EditingSelection = selection;
        // Raised on every accepted call, even when the new snapshot equals the old one.
        EditingSelectionChanged?.Invoke(this, new AiBeautifyPropertyChangedEventArgs(kind, selection));
    }

    private void OnDurationChanged(object? sender, EventArgs e)
    {
        // The field is set directly, not through PageDuration, so an adapter-side change is not
        // sent back through TrySetDuration.
        SetProperty(ref _pageDuration, DurationAdapter.CurrentDuration);
    }

    private void RaiseSelectionPropertiesChanged()
    {
        RaisePropertyChanged(nameof(HasSelection));
        RaisePropertyChanged(nameof(IsImageSelected));
        RaisePropertyChanged(nameof(IsTextSelected));
        RaisePropertyChanged(nameof(TitleResourceKey));
        RaisePropertyChanged(nameof(DisplayName));
        RaisePropertyChanged(nameof(ImagePreviewPath));
        RaisePropertyChanged(nameof(ImageThumbnailPath));
        _deleteCommand.RaiseCanExecuteChanged();
        _replaceImageCommand.RaiseCanExecuteChanged();
    }

    private void RaiseEditingPropertiesChanged()
    {
        RaisePropertyChanged(nameof(EditingText));
        RaisePropertyChanged(nameof(EditingFontFamily));
        RaisePropertyChanged(nameof(EditingFontSize));
        RaisePropertyChanged(nameof(EditingTextColor));
        RaisePropertyChanged(nameof(EditingTextColorBrush));
        RaisePropertyChanged(nameof(CurrentFontName));
        RaisePropertyChanged(nameof(SelectedFont));
    }


    private string? ResolveImagePreviewPath(string? source)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(_pageRoot)) return null;
        var pageRoot = Path.GetFullPath(_pageRoot);
        // Forward slashes become the platform separator; a rooted source is used as is, and a
        // relative one is joined to the page root, with GetFullPath collapsing any
        // parent-directory segments.
        var relative = source.Replace('/', Path.DirectorySeparatorChar);
        var resolved = Path.GetFullPath(Path.IsPathRooted(relative)
            ? relative : Path.Combine(pageRoot, relative));
        // The trailing separator makes the prefix test match whole directory names: with root
        // C:\p, C:\p\img\a.png passes, while C:\p2\a.png and ..\a.png (which resolves to C:\a.png)
        // give null.
        var boundary = Path.GetFullPath(_resourceRoot ?? _pageRoot).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        return resolved.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) ? resolved : null;
    }
}
