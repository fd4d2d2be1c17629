/*
 * Implements a WPF rich-text editor control for a text widget, with a toolbar for font, size,
 * colors, bold/italic/underline, line and letter spacing, and horizontal and vertical alignment.
 * The host calls InitTextEditControl first. Init then builds a FlowDocument from the given
 * RichTextInfo and sets up the toolbar state. While the user edits, SelectionChanged copies the
 * formatting under the caret back into the toolbar's dependency properties. Toolbar changes reach
 * the document through the Apply*ToSelection methods. Every text change restarts a 600 ms debounce
 * timer, and when it fires, UpdateRichText serializes the document back into the same RichTextInfo
 * and calls the confirm callback. Several guard flags (_isUpdatingSelection,
 * _isSettingFontSizeFromCode, _isSettingFontFamilyFromCode, _isRunningEditCommand) stop these two
 * directions from re-triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Markup;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using System.Windows.Controls;
using Brireria.Core.Program.Models.JsonModel.RichText;
using System.ComponentModel;
using Microsoft.Win32;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.Helper;
using System.Diagnostics;
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows.Media;
using Brireria.UI.Device.ViewModel;
using System.Windows;
using System.Linq;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Uitls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Documents;
using Brireria.UI.Common.Enum;
using System.Windows.Media.Effects;
using Brireria.Core.Program.Helper;
using Brireria.UI.Program.qt;
using Font = System.Drawing.Font;
using FontFamily = System.Drawing.FontFamily;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// TextEditControlXaml.xaml 的交互逻辑
    /// </summary>
    public partial class TextEditControl : UserControl
    {
        /// <summary>
        /// When set, SetAllStyle applies toolbar changes to the whole document instead of the
        /// selection, and the background color button is hidden.
        /// </summary>
        private bool _isJt;
        /// <summary>
        /// Set while a delete command is being re-executed, so the nested PreviewExecuted raised by
        /// that execution is passed through instead of being intercepted again.
        /// </summary>
        private bool _isRunningEditCommand;
        /// <summary>
        /// Cap used when measuring document text before a delete; documents at or under this length
        /// have the delete and the format reset grouped into one change block.
        /// </summary>
        private const int MinimalUnitUndoMergeTextLimit = 64;

        private static readonly System.Windows.Media.Color DefaultTextColor = System.Windows.Media.Colors.Red;
        private static readonly System.Windows.Media.Color DefaultBackColor = System.Windows.Media.Colors.Transparent;
        /// <summary>
        /// Fallback size used when neither the toolbar nor the view model supplies one; it is also
        /// the initial CustomFontSize text and the value ExitWidget restores.
        /// </summary>
        private static readonly double DefaultFontSize = 20;
        /// <summary>
        /// Line height used whenever the configured line spacing is zero or negative.
        /// </summary>
        private static readonly double DefaultMixLineHeight = 0.1;

        /// <summary>
        /// Quiet period after the last text change before the document is saved; each change
        /// restarts the timer.
        /// </summary>
        private const int DebounceDelay = 600; // 防抖延迟时间，单位毫秒
        private const int MinFontSize = 8;
        private const int MaxFontSize = 512;
        /// <summary>
        /// Created anew by every InitTextEditControl call, so TextChanged and the vertical
        /// alignment buttons require that method to have run first.
        /// </summary>
        private DispatcherTimer _textChangedTimer;

        /// <summary>
        /// Serialization target: UpdateRichText overwrites this same instance in place and then
        /// hands it to the confirm callback.
        /// </summary>
        private RichTextInfo _richTextInfo; // 用于存储传入的RichTextInfo对象
        /// <summary>
        /// Static, so every instance of the control reads and writes the view model passed to the
        /// most recent InitTextEditControl call.
        /// </summary>
        private static TextPropertyBaseViewModel _textPropertyBaseViewModel;
        /// <summary>
        /// Single-line mode hides the line spacing control, strips line breaks from the saved XAML
        /// and allows the automatic font size entry.
        /// </summary>
        private bool _isSingleline; // 是否单行
        private List<TerminalFontInfo> _terminalDefaultFontInfoList;
        /// <summary>
        /// Static throttle timestamp shared by all instances for LogTextEditAsync.
        /// </summary>
        private static DateTime _lastTextEditLogTime = DateTime.MinValue;
        private const int TextEditLogThrottleMs = 300;
        /// <summary>
        /// Tracks the AppLanguageChanged subscription so repeated Init calls subscribe only once
        /// and ExitWidget unsubscribes only when subscribed.
        /// </summary>
        private bool _langChangedSubscribed;
        /// <summary>
        /// Last string accepted by the CustomFontSize setter; an identical string is ignored, which
        /// stops the setter from re-running on echoed values.
        /// </summary>
        private string _lastSelected;
        /// <summary>
        /// Set by ExitWidget so that the next UpdateRichText call does nothing except clear it
        /// again.
        /// </summary>
        private bool _isStop;
        /// <summary>
        /// True while SelectionChanged copies selection formatting into the toolbar properties;
        /// their change callbacks check it so the copied values are not applied back to the
        /// document.
        /// </summary>
        private bool _isUpdatingSelection;

        public TextEditControl()
        {
            // SetResourceReference binds the content to a resource key rather than copying a
            // string, so the button labels change when the language resources are swapped.
            InitializeComponent();
            // 样式按钮图片为空白占位，按钮以文字显示其操作
            BoldButton.SetResourceReference(ContentProperty, "Program_Text_Bold");
            ItalicButton.SetResourceReference(ContentProperty, "Program_Text_Italic");
            UnderlineButton.SetResourceReference(ContentProperty, "Program_Text_Underline");
        }

        /// <summary>
        /// 输入防抖完成后调用（由画布加载保存缩放快照）。
        /// </summary>
        public Action AiResizeSuppressOnTextActivity { get; set; }

        /// <summary>
        /// 防抖完成并统一保存后调用（恢复活跃快照）。
        /// </summary>
        public Action AiResizeSuppressAfterDebounceSave { get; set; }

        /// <summary>
        /// Shared font list owned by CustomFontManager; fonts added or removed here change the list
        /// every other user of the manager sees.
        /// </summary>
        private List<TerminalFontInfo> FontList => CustomFontManager.Instance.AllFontList;

        /// <summary>
        /// Writes debug logs at idle dispatcher priority and drops any message that arrives within
        /// 300 ms of the last accepted one; calls at 0, 100 and 350 ms write only the first and the
        /// third.
        /// </summary>
        private void LogTextEditAsync(string message)
        {
            if ((DateTime.UtcNow - _lastTextEditLogTime).TotalMilliseconds < TextEditLogThrottleMs)
            {
                return;
            }

            // The timestamp is taken when the message is accepted, not when it is written, so
            // queued messages still count toward the throttle.
            _lastTextEditLogTime = DateTime.UtcNow;
            var logMessage = message;
            // Logging is deferred to ApplicationIdle, so typing and selection handlers do not wait
            // on the logger, and any logging exception is swallowed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    NLogHelper.LogDebug(logMessage);
                }
                catch
                {
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// 临时文本组件定位日志，写日志失败时静默忽略。
        /// </summary>
        private static void SafeLogPlaceholderDiag(string message)
        {
            try
            {
                NLogHelper.LogDebug(message);
            }
            catch
            {
            }
        }

        #region 字体属性

        /// <summary>
        /// Font chosen in the font combo box; changes made from code go through
        /// SetSelectedFontFamilyInternal so that they are not applied to the document.
        /// </summary>
        public TerminalFontInfo SelectedFontFamily
        {
            get => (TerminalFontInfo)GetValue(SelectedFontFamilyProperty);
            set => SetValue(SelectedFontFamilyProperty, value);
        }

        public static readonly DependencyProperty SelectedFontFamilyProperty =
            DependencyProperty.Register(
                nameof(SelectedFontFamily),
                typeof(TerminalFontInfo),
                typeof(TextEditControl),
                new PropertyMetadata(OnFontFamilyChanged));

        private static void OnFontFamilyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only user-driven changes continue: SetSelectFont syncs the combo box, CheckSelection
            // widens an empty unfocused selection to the whole document, and the font is then
            // written to that range.
            if (d is TextEditControl control && e.NewValue is TerminalFontInfo fontItem && !control._isSettingFontFamilyFromCode)
            {
                control.SetSelectFont(fontItem);
                control.CheckSelection();
                control.ApplyFontFamilyToSelection(fontItem);
            }
        }

        /// <summary>
        /// Relabels the "auto" font size entry in the single-line list for the new language, then
        /// re-displays the current size without writing anything to the document or the view model.
        /// </summary>
        private void LangChanged(object sender, LanguageType e)
        {
            try
            {
                NLogHelper.LogDebug($"TextEditControl LangChanged {e}");
                // 更新自动字号的展示文案（列表项首项为「自动」）
                FontSizeListSingle[0] = ResourceDictionaryManager.GetResource("Program_Text_AutoFontSize");
                // Items.Refresh is needed because replacing an element of a List<string> raises no
                // change notification for the combo box.
                CbxFontSize.Items.Refresh();
                // 仅刷新展示文案，避免在 LangChanged 里触发文本编辑防抖与属性联动打扰编辑器
                if (_textPropertyBaseViewModel != null)
                {
                    SyncFontSizeDisplayFromViewModel();
                }
            }
            catch (Exception e2)
            {
                NLogHelper.LogError("多语言异常", e2);
            }
        }

        /// <summary>
        /// 逐字富文本使用项目行距；无配置时用 Mix 混合行距 0.1。
        /// </summary>
        private double CurrentLineHeight => LineSpace > 0 ? LineSpace : DefaultMixLineHeight;

        /// <summary>
        /// 拦截粘贴与删除命令：粘贴按当前格式插入纯文本，删除后保留文本格式。
        /// </summary>
        private void RichTextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Lets the command re-raised by command.Execute inside ExecuteDeleteKeepingFormat fall
            // through to the box's default handling.
            if (_isRunningEditCommand)
            {
                return;
            }

            // Paste is always replaced by a plain-text insert, so formatting from the clipboard
            // never enters the document.
            if (e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
                PasteClipboardText();
                return;
            }

            // Cut counts as a delete here, so cutting also goes through the format-preserving
            // path.
            if (IsDeleteCommand(e.Command))
            {
                if (e.Command is RoutedCommand command)
                {
                    e.Handled = true;
                    ExecuteDeleteKeepingFormat(command, e.Parameter);
                }
            }
        }

        /// <summary>
        /// Lists the commands whose execution may remove text and so may leave the document without
        /// a formatted run.
        /// </summary>
        private static bool IsDeleteCommand(ICommand command)
        {
            return command == EditingCommands.Backspace
                   || command == EditingCommands.Delete
                   || command == EditingCommands.DeletePreviousWord
                   || command == EditingCommands.DeleteNextWord
                   || command == ApplicationCommands.Cut
                   || command == ApplicationCommands.Delete;
        }

        /// <summary>
        /// Runs a delete command itself and, if the helper reports that the document needs it
        /// afterwards, rebuilds a single run carrying the formatting captured before the delete, so
        /// the next typed character keeps that font, size and colors.
        /// </summary>
        private void ExecuteDeleteKeepingFormat(RoutedCommand command, object parameter)
        {
            // The count is requested with the 64-character limit; a result of 0 means there was
            // nothing to format, and no backup is captured.
            var beforeDocumentTextLength = RichTextBox.Document == null
                ? 0
                : RichTextPasteFormatHelper.CountTextUpTo(RichTextBox.Document, MinimalUnitUndoMergeTextLimit);
            // Formatting is captured from the selection before the delete; BuildToolbarFormat is
            // passed in as the source of values the selection cannot supply.
            var formatBackup = beforeDocumentTextLength > 0
                ? RichTextPasteFormatHelper.Capture(RichTextBox.Selection, BuildToolbarFormat)
                : null;
            // Grouping happens only when there is a backup and either a non-empty selection or a
            // short document, the cases in which ResetToMinimalUnit may run right after the
            // delete.
            var hadMergeableSelection = formatBackup != null
                && (!RichTextBox.Selection.IsEmpty || beforeDocumentTextLength <= MinimalUnitUndoMergeTextLimit);
            if (hadMergeableSelection)
            {
                // BeginChange and EndChange wrap the delete and the reset so they form one edit;
                // EndChange sits in finally and carries the same condition, so the calls always
                // pair up.
                RichTextBox.BeginChange();
            }

            _isRunningEditCommand = true;
            try
            {
                // Executing with RichTextBox as target raises PreviewExecuted again, which returns
                // at once because the flag above is set.
                command.Execute(parameter, RichTextBox);
                if (formatBackup != null && RichTextBox.Document != null
                    && RichTextPasteFormatHelper.NeedsMinimalUnit(RichTextBox.Document))
                {
                    var run = RichTextPasteFormatHelper.ResetToMinimalUnit(
                        RichTextBox.Document,
                        formatBackup,
                        CurrentLineHeight);
                    // The caret is put inside the new run so that typing picks up its formatting.
                    RichTextBox.CaretPosition = run.ContentStart;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("文本编辑删除后保留最小单元失败", ex);
            }
            finally
            {
                // Cleared in finally so that a failed delete does not leave all later paste and
                // delete interception turned off.
                _isRunningEditCommand = false;
                if (hadMergeableSelection)
                {
                    RichTextBox.EndChange();
                }
            }
        }

        /// <summary>
        /// Reads clipboard text and inserts it as plain text formatted like the current selection;
        /// clipboard access errors are logged and the paste is dropped.
        /// </summary>
        private void PasteClipboardText()
        {
            string text;
            try
            {
                text = Clipboard.GetText();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("文本编辑读取剪贴板失败", ex);
                return;
            }

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // useTypingWhenEmpty asks the helper to take the formatting at the caret when nothing
            // is selected.
            var format = RichTextPasteFormatHelper.Capture(RichTextBox.Selection, BuildToolbarFormat, useTypingWhenEmpty: true);
            RichTextPasteFormatHelper.InsertPlainText(RichTextBox, text, format, CurrentLineHeight);
        }

        /// <summary>读取工具栏当前选中的文本格式，作为新字符插入时使用的属性。</summary>
        private TextFormatSnapshot BuildToolbarFormat()
        {
            // Without a toolbar font the document's family is used; with one, the font is loaded
            // from its file path.
            var fontFamily = SelectedFontFamily == null
                ? RichTextBox.Document?.FontFamily
                : WpfFontFamilyLoader.Create(
                    SelectedFontFamily.FontPath,
                    SelectedFontFamily.FontFamilyName);

            // The snapshot mirrors the toolbar: size falls back to 20 when no size has been chosen
            // yet, and alignment maps "CENTER" and "RIGHT", with "LEFT", null or any other value
            // giving left alignment.
            return new TextFormatSnapshot
            {
                FontFamily = fontFamily,
                FontSize = _selectedFontSize > 0 ? _selectedFontSize : DefaultFontSize,
                Foreground = SelectedTextColorBrush,
                Background = SelectedBackColor,
                FontWeight = BoldButton.IsChecked == true ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = ItalicButton.IsChecked == true ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = UnderlineButton.IsChecked == true ? System.Windows.TextDecorations.Underline : null,
                TextAlignment = HorizontalAliment switch
                {
                    "CENTER" => TextAlignment.Center,
                    "RIGHT" => TextAlignment.Right,
                    _ => TextAlignment.Left
                }
            };
        }

        /// <summary>
        /// 根据选区起点所在段落同步横向对齐状态。
        /// </summary>
        private void SyncHorizontalAlimentFromSelection()
        {
            // Reads alignment from the paragraph at the selection start only, so a selection
            // covering differently aligned paragraphs shows the first one.
            if (RichTextBox?.Document == null)
            {
                return;
            }

            var paragraph = RichTextPasteFormatHelper.GetParagraph(RichTextBox.Selection.Start);
            if (paragraph == null)
            {
                return;
            }

            // HorizontalAliment is assigned only on a real change, so its callback and bindings do
            // not fire for each selection move.
            var aliment = RichTextPasteFormatHelper.ToAlimentKey(paragraph.TextAlignment);
            if (HorizontalAliment != aliment)
            {
                HorizontalAliment = aliment;
            }
        }

        /// <summary>
        /// Subscribes to the static app language event; since the event holds this control,
        /// ReleaseLangChangedSubscription in ExitWidget is needed to let go of it.
        /// </summary>
        private void EnsureLangChangedSubscribed()
        {
            if (_langChangedSubscribed)
            {
                return;
            }

            CommonAppConfig.AppLanguageChanged += LangChanged;
            _langChangedSubscribed = true;
        }

        private void ReleaseLangChangedSubscription()
        {
            if (!_langChangedSubscribed)
            {
                return;
            }

            CommonAppConfig.AppLanguageChanged -= LangChanged;
            _langChangedSubscribed = false;
        }

        /// <summary>
        /// 强制刷新编辑器当前选区的视觉呈现，避免仅改 Foreground/Background 等非度量属性后无法立即重绘。
        /// </summary>
        private void RefreshEditorVisual(bool preserveSelection = true)
        {
            // Forces a redraw after property changes such as colors that do not change layout,
            // re-selecting the same range both now and again at Render priority once pending work
            // has run.
            if (RichTextBox == null)
            {
                return;
            }

            var selection = RichTextBox.Selection;
            TextPointer start = null;
            TextPointer end = null;
            var hasSelection = false;

            // The pointers are read before invalidation so the same range can be selected again
            // after the deferred redraw.
            if (preserveSelection && selection != null)
            {
                start = selection.Start;
                end = selection.End;
                hasSelection = start != null && end != null && !selection.IsEmpty;
                if (hasSelection)
                {
                    RichTextBox.Selection.Select(start, end);
                }
            }

            RichTextBox.InvalidateMeasure();
            RichTextBox.InvalidateVisual();
            // The deferred step runs after layout has processed the invalidation, so the
            // re-selection and the final redraw happen on the updated document.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (hasSelection && start != null && end != null)
                {
                    RichTextBox.Selection.Select(start, end);
                }

                RichTextBox.InvalidateVisual();
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Entry point the host must call before the control is used: it stores the model, the
        /// target RichTextInfo and the confirm callback, creates the debounce timer, hooks view
        /// model changes and then loads the document through Init.
        /// </summary>
        public void InitTextEditControl(TextPropertyBaseViewModel textProperty, RichTextInfo richTextInfo,
            bool isSingleline, bool isJt, SolidColorBrush backgroundColor,
            Action<RichTextInfo> onConfirmAction)
        {
            // Clears a stop left over from an earlier ExitWidget so that saves work again.
            _isStop = false;
            _textPropertyBaseViewModel = textProperty;
            _richTextInfo = richTextInfo; // 初始化传入的RichTextInfo对象
            _isSingleline = isSingleline;
            _onConfirmAction = onConfirmAction;
            _backgroundColor = backgroundColor;
            _isJt = isJt;
            // The widget selected at this moment is remembered; UpdateRichText refuses to save
            // once the view model points at a different widget.
            _originalSelectWidget = textProperty?.SelectWidget;
            backGroundSelectBtn.Visibility = _isJt ? Visibility.Collapsed : Visibility.Visible;
            // A new timer per call; ExitWidget detaches the handler from the timer stored at that
            // point.
            _textChangedTimer = new DispatcherTimer();
            _textChangedTimer.Interval = TimeSpan.FromMilliseconds(DebounceDelay);
            _textChangedTimer.Tick += OnDebounceTimerElapsed;
            // Single-line text has no line spacing, so its control is hidden.
            LineSpaceNumericControl.Visibility = isSingleline ? Visibility.Collapsed : Visibility.Visible;

            // 监听模型属性变化，同步字号显示
            if (_textPropertyBaseViewModel != null)
            {
                // Each call adds this handler; ExitWidget removes it once.
                _textPropertyBaseViewModel.PropertyChanged += TextPropertyBaseViewModel_PropertyChanged;
            }

            // Init may run again from the Loaded handler; its language subscription is guarded
            // against doubling.
            Init();
            scroll.ScrollToLeftEnd();
        }

        /// <summary>
        /// Fires once after 600 ms without text changes: the timer is stopped so it does not
        /// repeat, the document is saved, and the host's after-save callback runs.
        /// </summary>
        private void OnDebounceTimerElapsed(object sender, EventArgs e)
        {
            _textChangedTimer.Stop();
            UpdateRichText();
            AiResizeSuppressAfterDebounceSave?.Invoke();
        }


        /// <summary>
        /// Resets the toolbar to defaults (first font, red text, transparent background, zero
        /// spacing) and then writes document-level defaults.
        /// </summary>
        private void SetDefaultSettings()
        {
            SetSelectFont(FontList.FirstOrDefault());
            SelectedTextColorBrush = new SolidColorBrush(DefaultTextColor);
            SelectedBackColor = new SolidColorBrush(DefaultBackColor);
            // Setting LineSpace to 0 goes through its change callback unless _isUpdatingSelection
            // is set; the value 0 becomes the 0.1 line height.
            LineSpace = 0;
            LetterSpace = 0;
            ApplyDefaultSettings();
        }

        /// <summary>
        /// Writes the toolbar defaults onto the FlowDocument itself, so text with no local
        /// formatting inherits them.
        /// </summary>
        private void ApplyDefaultSettings()
        {
            if (SelectedFontFamily == null)
            {
                // If the shared font list is empty there is no font to set, and the method logs
                // and returns before touching the document.
                SetSelectedFontFamilyInternal(FontList.FirstOrDefault());

                if (SelectedFontFamily == null)
                {
                    NLogHelper.LogInfo(LogModuleType.Terminal, "TextEditControl SetDefaultSettings ：未找到默认字体");
                    return;
                }
            }

            CbxFontFamily.SelectedItem = SelectedFontFamily;
            SetSelectFont(SelectedFontFamily);
            var richObj = RichTextBox.Document;
            // The font is created from the font file path so that fonts not installed in the
            // system can also render.
            richObj.FontFamily = WpfFontFamilyLoader.Create(SelectedFontFamily.FontPath, SelectedFontFamily.FontFamilyName);
            // In single-line auto mode the view model recalculates its size before FontSize is
            // read on the next lines.
            if (_isSingleline)
            {
                if (_textPropertyBaseViewModel?.IsAutoFontSize == true)
                {
                    _textPropertyBaseViewModel.UpdateFontSize((int)TextFontSize.AutoSize);
                }
            }
            // Example: a view model size of 600 gives a document size of 512, and 4 gives 8; with
            // no view model the 20 default is used.
            richObj.FontSize = ClampFontSize(_textPropertyBaseViewModel?.FontSize ?? DefaultFontSize);
            richObj.Background = SelectedBackColor;
            richObj.Foreground = SelectedTextColorBrush;
        }

        /// <summary>
        /// Used for a completely empty document: resets the defaults and then writes every toolbar
        /// format explicitly onto the current selection; isSelect false keeps it from selecting the
        /// whole document.
        /// </summary>
        private void ApplySettings()
        {
            // When called from SelectionChanged, _isUpdatingSelection is set, so the change
            // callbacks triggered here do not apply anything, and the explicit Apply calls below
            // do it instead.
            SetDefaultSettings();
            var fontFamily = FontList.FirstOrDefault();
            ApplyFontFamilyToSelection(fontFamily, false);
            if (fontFamily != null)
            {
                RichTextBox.FontFamily = WpfFontFamilyLoader.Create(fontFamily.FontPath, fontFamily.FontFamilyName);
                RichTextBox.Document.FontFamily = RichTextBox.FontFamily;
            }

            // This reads _textPropertyBaseViewModel directly, so an empty-document selection
            // change needs a view model.
            ApplyFontSizeToSelection(_textPropertyBaseViewModel.FontSize, false);
            ApplyTextColorToSelection(SelectedTextColorBrush, false);
            ApplyBacgkColorToSelection(SelectedBackColor);

            bool isBold = BoldButton.IsChecked.HasValue && BoldButton.IsChecked.Value;
            ApplyFontWeightToSelection(isBold ? FontWeights.Bold : FontWeights.Normal, false);

            bool isItalic = ItalicButton.IsChecked.HasValue && ItalicButton.IsChecked.Value;
            ApplyFontStyleToSelection(isItalic ? FontStyles.Italic : FontStyles.Normal, false);

            bool isUnderline = UnderlineButton.IsChecked.HasValue && UnderlineButton.IsChecked.Value;
            ApplyTextDecorationsToSelection(isUnderline ? TextDecorations.Underline : null, false);
        }

        /// <summary>
        /// Creates the command for loading a custom font file; it can always execute.
        /// </summary>
        private void LoadFonts()
        {
            SelectFontCommand = new DelegateCommand<object>(OnSelectFontCommand, arg => { return true; });
        }

        /// <summary>
        /// The first entry is the localized "auto" label and the others are numeric sizes as
        /// strings.
        /// </summary>
        public List<string> FontSizeListMulti { get; set; } = new() 
        { ResourceDictionaryManager.GetResource("Program_Text_AutoFontSize"), "108", "128", "160", "240", "280", "320" };

        /// <summary>
        /// Init assigns this list in single-line mode; LangChanged replaces its first entry when
        /// the language changes.
        /// </summary>
        public List<string> FontSizeListSingle { get; } = new() 
        { ResourceDictionaryManager.GetResource("Program_Text_AutoFontSize"), "108", "128", "160", "240", "280", "320" };

        /// <summary>
        /// Limits a size to 8..512: 4 becomes 8, 600 becomes 512 and 20 stays 20.
        /// </summary>
        private static double ClampFontSize(double fontSize)
        {
            return Math.Min(MaxFontSize, Math.Max(MinFontSize, fontSize));
        }

        /// <summary>
        /// The CLR setter is where the typed text is interpreted; bindings write through SetValue,
        /// and OnFontSizeChanged then calls this setter.
        /// </summary>
        public string CustomFontSize
        {
            get => (string)GetValue(CustomFontSizeProperty);
            set
            {
                // A repeated string is ignored, so a value echoed back by SetValue or the combo
                // box does not apply twice.
                if (value == _lastSelected)
                {
                    return;
                }

                _lastSelected = value;
                // A number different from the current size is stored and written back guarded by
                // the flag, so OnFontSizeChanged does not recurse, and automatic sizing is turned
                // off. The size is not clamped here; SetFontSize clamps it when applied.
                var future = double.TryParse(value, out double fontSize);
                if (future && Math.Abs(fontSize - _selectedFontSize) > double.Epsilon)
                {
                    _selectedFontSize = fontSize;
                    _isSettingFontSizeFromCode = true;
                    SetValue(CustomFontSizeProperty, fontSize.ToString());
                    _isSettingFontSizeFromCode = false;
                    _textPropertyBaseViewModel.IsAutoFontSize = false;
                }
                else if (!double.TryParse(value, out _) && _isSingleline)
                {
                    // Non-numeric text such as the "auto" label in single-line mode turns on
                    // automatic sizing, takes the size the view model computes, shows the label
                    // again and applies the size. In multi-line mode non-numeric text changes
                    // nothing.
                    _textPropertyBaseViewModel.IsAutoFontSize = true;
                    _textPropertyBaseViewModel.UpdateFontSize((int)TextFontSize.AutoSize);
                    _isSettingFontSizeFromCode = true;
                    _selectedFontSize = _textPropertyBaseViewModel.FontSize;
                    SetValue(CustomFontSizeProperty, ResourceDictionaryManager.GetResource("Program_Text_AutoFontSize"));
                    SetFontSize(_textPropertyBaseViewModel.FontSize);
                    _isSettingFontSizeFromCode = false;
                }
            }
        }


        /// <summary>
        /// Default text is "20", the string form of DefaultFontSize.
        /// </summary>
        public static readonly DependencyProperty CustomFontSizeProperty =
            DependencyProperty.Register(nameof(CustomFontSize), typeof(string), typeof(TextEditControl),
                new PropertyMetadata(DefaultFontSize.ToString(), OnFontSizeChanged));

        /// <summary>
        /// Handles user edits of the size: values over 512 are replaced by "512" both in the
        /// property and in the combo box text, others go through the CustomFontSize setter, and the
        /// resulting _selectedFontSize is applied.
        /// </summary>
        private static void OnFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextEditControl control && !control._isSettingFontSizeFromCode)
            {
                if (e.NewValue is string fontSizeStr)
                {
                    // Example: typing "600" sets the text to "512" and applies 512; typing "4"
                    // passes through here and SetFontSize later clamps it to 8.
                    if (double.TryParse(fontSizeStr, out double fontSize) && fontSize > MaxFontSize)
                    {
                        control.CustomFontSize = MaxFontSize.ToString();
                        control.CbxFontSize.Text = MaxFontSize.ToString();
                    }
                    else
                    {
                        control.CustomFontSize = fontSizeStr;
                    }
                    // When no text is selected and the editor is not focused, the whole document
                    // gets the new size.
                    control.CheckSelection();
                    control.ApplyFontSizeToSelection(control._selectedFontSize);
                }
            }
        }

        /// <summary>
        /// Set around code-driven size changes so OnFontSizeChanged and SelectionChanged do not
        /// treat them as user input.
        /// </summary>
        private bool _isSettingFontSizeFromCode;
        /// <summary>
        /// Last size chosen or applied; BuildToolbarFormat uses it for inserted text and falls back
        /// to 20 while it is 0.
        /// </summary>
        private double _selectedFontSize;
        /// <summary>
        /// Set only inside SetSelectedFontFamilyInternal so OnFontFamilyChanged can tell code
        /// changes from user changes.
        /// </summary>
        private bool _isSettingFontFamilyFromCode;
        /// <summary>
        /// Widens a collapsed selection to the whole document when the box has lost selection
        /// focus, which is the normal case when a toolbar control has been clicked, so the change
        /// affects all text.
        /// </summary>
        private void CheckSelection()
        {
            if (_isUpdatingSelection)
            {
                return;
            }

            // Skipped during SelectionChanged so that reading formatting never selects everything.
            if (RichTextBox.Selection.Start == RichTextBox.Selection.End && !RichTextBox.IsSelectionActive)
            {
                RichTextBox.SelectAll();
            }
        }

        /// <summary>
        /// 在多行文本框，字间距和行间距在1.x环境下，应用于所有。但是拿所有的排版类库并未有所有文本应用
        /// </summary>
        /// <param name="action"></param>
        /// <param name="isSelect"></param>
        private void SetAllStyle(Action action, bool isSelect = true)
        {
            // The action runs on the current selection unless the _isJt flag is set and isSelect
            // is true; in that case it runs on the whole document and the earlier range is
            // selected again afterwards.
            if (!_isJt || !isSelect)
            {
                action();
            }
            else
            {
                // Pointers are saved before SelectAll so that the user's range can be restored.
                var editSelection = RichTextBox.Selection;
                var selectionStart = editSelection.Start;
                var selectionEnd = editSelection.End;

                RichTextBox.SelectAll();
                action();
                if (selectionStart != null && selectionEnd != null && !editSelection.IsEmpty)
                {
                    RichTextBox.Selection.Select(selectionStart, selectionEnd);
                }
            }
        }

        /// <summary>
        /// 字号应用于所有
        /// </summary>
        /// <param name="fontSize"></param>
        /// <param name="isSelect"></param>
        private void ApplyFontSizeToSelection(double fontSize, bool isSelect = true)
        {
            // isSelect false skips the whole-document widening of SetAllStyle, which code-driven
            // refreshes use.
            SetAllStyle(() =>
            {
                SetFontSize(fontSize);
            }, isSelect);
        }

        /// <summary>
        /// Clamps and stores the size, writes it to the selection and redraws; an empty selection
        /// only sets the formatting at the caret for the next typed text.
        /// </summary>
        private void SetFontSize(double fontSize)
        {
            fontSize = ClampFontSize(fontSize);
            _selectedFontSize = fontSize;

            var selection = RichTextBox.Selection;
            // ApplyPropertyValue may split runs, so the range is selected again through the
            // pointers it now has.
            selection.ApplyPropertyValue(Inline.FontSizeProperty, fontSize);
            var selectionStart = selection.Start;
            var selectionEnd = selection.End;
            if (selectionStart != null && selectionEnd != null && !selection.IsEmpty)
            {
                RichTextBox.Selection.Select(selectionStart, selectionEnd);
            }

            RefreshEditorVisual();
        }

        /// <summary>
        /// 字体应用于所有
        /// </summary>
        /// <param name="fontItem">字体对象</param>
        /// <param name="isSelect"></param>
        private void ApplyFontFamilyToSelection(TerminalFontInfo fontItem, bool isSelect = true)
        {
            // A null font, such as one GetFontFamily could not resolve, leaves the document
            // unchanged.
            if (fontItem == null)
            {
                return;
            }

            SetAllStyle(() =>
            {
                RichTextBox.Selection.ApplyPropertyValue(Inline.FontFamilyProperty,
                    WpfFontFamilyLoader.Create(fontItem.FontPath, fontItem.FontFamilyName));
            }, isSelect);
        }

        /// <summary>
        /// Unlike the other Apply methods, this one never widens to the whole document and always
        /// works on the current selection.
        /// </summary>
        private void ApplyBacgkColorToSelection(SolidColorBrush backColor)
        {
            RichTextBox.Selection.ApplyPropertyValue(Inline.BackgroundProperty, backColor);
        }

        /// <summary>
        /// 颜色应用于所有
        /// </summary>
        /// <param name="textColor"></param>
        /// <param name="isSelect"></param>
        private void ApplyTextColorToSelection(SolidColorBrush textColor, bool isSelect = true)
        {
            // The brush instance is stored in the document as it is, so the same brush object is
            // shared with the toolbar property.
            SetAllStyle(() => { RichTextBox.Selection.ApplyPropertyValue(Inline.ForegroundProperty, textColor); },
                isSelect);
        }

        /// <summary>
        /// 加粗应用于所有
        /// </summary>
        /// <param name="fontWeight"></param>
        /// <param name="isSelect"></param>
        private void ApplyFontWeightToSelection(FontWeight fontWeight, bool isSelect = true)
        {
            SetAllStyle(() => { RichTextBox.Selection.ApplyPropertyValue(Inline.FontWeightProperty, fontWeight); },
                isSelect);
        }

        private void ApplyFontStyleToSelection(FontStyle fontStyle, bool isSelect = true)
        {
            SetAllStyle(() => { RichTextBox.Selection.ApplyPropertyValue(Inline.FontStyleProperty, fontStyle); }, isSelect);
        }

        private void ApplyTextDecorationsToSelection(TextDecorationCollection textDecorations, bool isSelect = true)
        {
            SetAllStyle(() => { RichTextBox.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, textDecorations); },
                isSelect);
        }

        /// <summary>
        /// 文本字间距应用于所有
        /// </summary>
        /// <param name="letterSpacing"></param>
        private void ApplyTextLetterSpacingToSelection(double letterSpacing)
        {
            // Letter spacing is not written to the document; the change saves right away through
            // UpdateRichText, which copies LetterSpace into the RichTextInfo.
            SetAllStyle(() => { UpdateRichText(); });
        }

        /// <summary>
        /// 行间距行间距
        /// </summary>
        /// <param name="lineHeight"></param>
        /// <param name="isSelect"></param>
        private void ApplyTextLineHeightToSelection(double lineHeight, bool isSelect = true)
        {
            // Line height is set on every top-level paragraph regardless of the selection;
            // paragraphs inside lists or tables are not reached.
            SetAllStyle(() =>
            {
                // Example: a spacing of 0 becomes 0.1 and 3 stays 3, matching CurrentLineHeight.
                if (lineHeight <= 0)
                {
                    lineHeight = DefaultMixLineHeight;
                }

                foreach (var block in RichTextBox.Document.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        paragraph.LineHeight = lineHeight;
                    }
                }
            }, isSelect);
        }

        /// <summary>
        /// Applies bold or normal weight according to the toggle's new state, to the selection or
        /// to the whole document if nothing is selected.
        /// </summary>
        private void BoldCommand(object sender, RoutedEventArgs e)
        {
            SetAllStyle(() =>
            {
                NLogHelper.LogDebug("加粗");
                var isBold = BoldButton.IsChecked.HasValue && BoldButton.IsChecked.Value;
                // CheckSelection runs before the range is captured, so the restore below covers
                // the widened range as well.
                CheckSelection();
                var start = RichTextBox.Selection.Start;
                var end = RichTextBox.Selection.End;
                var range = new TextRange(start, end);
                // This goes through SetAllStyle again inside the outer SetAllStyle call.
                ApplyFontWeightToSelection(isBold ? FontWeights.Bold : FontWeights.Normal);
                RichTextBox.Selection.Select(range.Start, range.End);
            });
        }

        /// <summary>
        /// Same flow as BoldCommand with the italic toggle and FontStyle.
        /// </summary>
        private void ItalicCommand(object sender, RoutedEventArgs e)
        {
            SetAllStyle(() =>
            {
                NLogHelper.LogDebug("斜体");
                var isItalic = ItalicButton.IsChecked.HasValue && ItalicButton.IsChecked.Value;
                CheckSelection();
                ApplyFontStyleToSelection(isItalic ? FontStyles.Italic : FontStyles.Normal);
            });
        }

        private void UnderlineCommand(object sender, RoutedEventArgs e)
        {
            SetAllStyle(() =>
            {
                NLogHelper.LogDebug("下划线");
                var isUnderline = UnderlineButton.IsChecked.HasValue && UnderlineButton.IsChecked.Value;
                CheckSelection();
                ApplyTextDecorationsToSelection(isUnderline ? TextDecorations.Underline : null);
            });
        }


        #endregion

        #region 背景色

        /// <summary>
        /// Background brush shown in the toolbar; SelectionChanged updates it from the selection,
        /// and user changes are applied through its callback.
        /// </summary>
        public SolidColorBrush SelectedBackColor
        {
            get => (SolidColorBrush)GetValue(SelectedBackColorProperty);
            set => SetValue(SelectedBackColorProperty, value);
        }

        /// <summary>
        /// The default is a transparent brush shared by all instances through the metadata.
        /// </summary>
        public static readonly DependencyProperty SelectedBackColorProperty =
            DependencyProperty.Register(nameof(SelectedBackColor), typeof(SolidColorBrush), typeof(TextEditControl),
                new PropertyMetadata(new SolidColorBrush(DefaultBackColor), onSelectedBackColorChanged));

        /// <summary>
        /// Applies a user-chosen background color to the selection, or to the whole document if
        /// nothing is selected; values copied from the selection are skipped by the
        /// _isUpdatingSelection check.
        /// </summary>
        private static void onSelectedBackColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NLogHelper.LogDebug("背景色确认");
            if (e.NewValue is not SolidColorBrush color)
            {
                return;
            }

            if (d is not TextEditControl control)
            {
                return;
            }

            if (control._isUpdatingSelection)
            {
                return;
            }

            control.CheckSelection();
            control.ApplyBacgkColorToSelection(color);
        }

        #endregion

        #region 行间距

        /// <summary>
        /// Line spacing as an integer; the same value is saved into RichTextInfo.LineSpacing and
        /// used as paragraph line height, with 0 meaning 0.1.
        /// </summary>
        public int LineSpace
        {
            get => (int)GetValue(LineSpaceProperty);
            set => SetValue(LineSpaceProperty, value);
        }

        /// <summary>
        /// The default of 1 is replaced in Init by the value loaded from RichTextInfo.
        /// </summary>
        public static readonly DependencyProperty LineSpaceProperty =
            DependencyProperty.Register(nameof(LineSpace), typeof(int), typeof(TextEditControl),
                new PropertyMetadata(1, onLineSpaceChanged));

        /// <summary>
        /// Applies a new line spacing to all paragraphs; the local variable named color holds the
        /// spacing value.
        /// </summary>
        private static void onLineSpaceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NLogHelper.LogDebug("行间距确认");
            if (e.NewValue is not int color)
            {
                return;
            }

            if (d is not TextEditControl control)
            {
                return;
            }

            if (control._isUpdatingSelection)
            {
                return;
            }

            control.CheckSelection();
            control.ApplyTextLineHeightToSelection(color);
        }

        #endregion

        #region 字符间距

        /// <summary>
        /// Letter spacing as an integer; it is stored only in RichTextInfo.LetterSpacing and not
        /// applied in the editor.
        /// </summary>
        public int LetterSpace
        {
            get => (int)GetValue(LetterSpaceProperty);
            set => SetValue(LetterSpaceProperty, value);
        }

        public static readonly DependencyProperty LetterSpaceProperty =
            DependencyProperty.Register(nameof(LetterSpace), typeof(int), typeof(TextEditControl),
                new PropertyMetadata(0, onLetterSpaceChanged));

        /// <summary>
        /// A user change triggers an immediate save through ApplyTextLetterSpacingToSelection.
        /// </summary>
        private static void onLetterSpaceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NLogHelper.LogDebug("字间距确认");
            if (e.NewValue is not int color)
            {
                return;
            }

            if (d is not TextEditControl control)
            {
                return;
            }

            if (control._isUpdatingSelection)
            {
                return;
            }

            control.CheckSelection();
            control.ApplyTextLetterSpacingToSelection(color);
        }

        #endregion

        #region 字体颜色

        /// <summary>
        /// 当前选中的颜色A
        /// </summary>
        public SolidColorBrush SelectedTextColorBrush
        {
            get => (SolidColorBrush)GetValue(SelectedTextColorBrushProperty);
            set => SetValue(SelectedTextColorBrushProperty, value);
        }

        /// <summary>
        /// The default is a red brush, the same color SetDefaultSettings sets.
        /// </summary>
        public static readonly DependencyProperty SelectedTextColorBrushProperty =
            DependencyProperty.Register(nameof(SelectedTextColorBrush), typeof(SolidColorBrush), typeof(TextEditControl),
                new PropertyMetadata(new SolidColorBrush(DefaultTextColor), onSelectedTextColorBrushChanged));

        /// <summary>
        /// Applies a user-chosen text color to the selection, or to the whole document if nothing
        /// is selected; skipped while SelectionChanged is copying values in.
        /// </summary>
        private static void onSelectedTextColorBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NLogHelper.LogDebug("文字颜色确认");
            if (e.NewValue is not SolidColorBrush color)
            {
                return;
            }

            if (d is not TextEditControl control)
            {
                return;
            }

            if (control._isUpdatingSelection)
            {
                return;
            }

            control.CheckSelection();
            control.ApplyTextColorToSelection(color);
        }

        #region 布局

        /// <summary>
        /// 当前选中的横向对齐方式
        /// </summary>
        public string HorizontalAliment
        {
            // One of "LEFT", "CENTER" or "RIGHT"; it is set by the alignment buttons and by
            // SyncHorizontalAlimentFromSelection and read by BuildToolbarFormat.
            get => (string)GetValue(HorizontalAlimentProperty);
            set => SetValue(HorizontalAlimentProperty, value);
        }

        public static readonly DependencyProperty HorizontalAlimentProperty =
            DependencyProperty.Register(nameof(HorizontalAliment), typeof(string), typeof(TextEditControl),
                new PropertyMetadata(OnHorizontalAlimentChanged));
        
        private static void OnHorizontalAlimentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // 横向对齐采用单一语义：直接由左对齐/居中/右对齐按钮应用到选区段落，保证文档与界面状态一致。
        }

        public Action<string> HorizontalAlimentAction { get; set; }

        /// <summary>
        /// Left-aligns every paragraph touched by the selection, or the whole document if nothing
        /// is selected, then records "LEFT" and redraws.
        /// </summary>
        private void AlignLeftButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllStyle(() =>
            {
                NLogHelper.LogDebug("左对齐");
                // CheckSelection may select everything; the empty check that follows then only
                // stops the case where the editor is focused with a collapsed caret.
                CheckSelection();
                if (_isUpdatingSelection || RichTextBox.Selection.IsEmpty)
                {
                    return;
                }

                foreach (var paragraph in GetSelectedParagraphs())
                {
                    paragraph.TextAlignment = TextAlignment.Left;
                }

                HorizontalAliment = "LEFT";
                UpdateTextSelection();
            });
        }
        /// <summary>
        /// Only redraws; alignment needs no selection handling beyond that.
        /// </summary>
        private void UpdateTextSelection()
        {
            RefreshEditorVisual();
        }

        /// <summary>
        /// Collects the distinct paragraphs between the selection's start and end by stepping
        /// through every context position; a paragraph spanning several runs is added once.
        /// </summary>
        private List<Paragraph> GetSelectedParagraphs()
        {
            var range = RichTextBox.Selection;
            var start = range.Start;
            var end = range.End;
            if (start == null || end == null)
            {
                return new List<Paragraph>();
            }

            var result = new List<Paragraph>();
            // The walk stops before End, so a selection that ends exactly at the start of a
            // paragraph does not include that paragraph.
            for (var pointer = start; pointer != null && pointer.CompareTo(end) < 0; pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
            {
                var paragraph = pointer.Paragraph;
                if (paragraph != null && !result.Contains(paragraph))
                {
                    result.Add(paragraph);
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow as the left button, with center alignment and "CENTER".
        /// </summary>
        private void AlignCenterButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllStyle(() =>
            {
                NLogHelper.LogDebug("居中对齐");
                CheckSelection();
                if (_isUpdatingSelection || RichTextBox.Selection.IsEmpty)
                {
                    return;
                }

                foreach (var paragraph in GetSelectedParagraphs())
                {
                    paragraph.TextAlignment = TextAlignment.Center;
                }

                HorizontalAliment = "CENTER";
                UpdateTextSelection();
            });
        }

        /// <summary>
        /// Same flow as the left button, with right alignment and "RIGHT".
        /// </summary>
        private void AlignRightButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllStyle(() =>
            {
                NLogHelper.LogDebug("右对齐");
                CheckSelection();
                if (_isUpdatingSelection || RichTextBox.Selection.IsEmpty)
                {
                    return;
                }

                foreach (var paragraph in GetSelectedParagraphs())
                {
                    paragraph.TextAlignment = TextAlignment.Right;
                }

                HorizontalAliment = "RIGHT";
                UpdateTextSelection();
            });
        }


        /// <summary>
        /// 当前选中的垂直对齐方式
        /// </summary>
        public string VerticalAliment
        {
            // One of "TOP", "CENTER" or "BOTTOM"; it is not stored in the FlowDocument but copied
            // onto each saved paragraph by SetVerticalAlignment.
            get => (string)GetValue(VerticalAlimentProperty);
            set => SetValue(VerticalAlimentProperty, value);
        }

        public static readonly DependencyProperty VerticalAlimentProperty =
            DependencyProperty.Register(nameof(VerticalAliment), typeof(string), typeof(TextEditControl),
                new PropertyMetadata(OnVerticalAlimentChanged));

        private static void OnVerticalAlimentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // 垂直对齐采用单一语义：直接由上对齐/居中/下对齐按钮设置控件对齐，保证文档与界面状态一致。
        }

        /// <summary>
        /// Writes the same vertical alignment into every paragraph of the saved content; if
        /// Paragraphs is null nothing is written.
        /// </summary>
        private void SetVerticalAlignment(RichTextInfo richTextInfo)
        {
            if (richTextInfo.Content.Paragraphs != null)
            {
                foreach (var paragraph in richTextInfo.Content.Paragraphs)
                {
                    paragraph.VerticalAlignment = VerticalAliment;
                }
            }
        }


        public Action<string> VerticalAlimentAction { get; set; }

        /// <summary>
        /// Vertical alignment is shown by aligning the whole box, content and element, rather than
        /// by changing the document.
        /// </summary>
        private void AlignTopButton_Click(object sender, RoutedEventArgs e)
        {
            NLogHelper.LogDebug("顶部对齐");
            RichTextBox.VerticalContentAlignment = VerticalAlignment.Top;
            RichTextBox.VerticalAlignment = VerticalAlignment.Top;
            VerticalAliment = "TOP";
            // The handler is called with null arguments only to restart the debounce timer so the
            // new alignment gets saved; with no sender the length check is skipped.
            RichTextBox_TextChanged(null, null);
        }

        private void AlignMiddleButton_Click(object sender, RoutedEventArgs e)
        {
            NLogHelper.LogDebug("居中对齐");
            RichTextBox.VerticalContentAlignment = VerticalAlignment.Center;
            RichTextBox.VerticalAlignment = VerticalAlignment.Center;
            VerticalAliment = "CENTER";
            RichTextBox_TextChanged(null, null);
        }

        private void AlignBottomButton_Click(object sender, RoutedEventArgs e)
        {
            NLogHelper.LogDebug("底部对齐");
            RichTextBox.VerticalContentAlignment = VerticalAlignment.Bottom;
            RichTextBox.VerticalAlignment = VerticalAlignment.Bottom;
            VerticalAliment = "BOTTOM";
            RichTextBox_TextChanged(null, null);
        }

        #endregion


        #endregion

        /// <summary>
        /// 计算 RichTextBox 中文档的文本总长度。
        /// </summary>
        /// <param name="rtb">要计算的 RichTextBox 实例。</param>
        /// <returns>文档的文本总长度。如果文档为空，返回 0。</returns>
        private static int GetDocumentTextLength(RichTextBox rtb)
        {
            // Counts TextRange.Text, which also includes the line break characters between
            // paragraphs.
            if (rtb.Document == null)
            {
                return 0;
            }

            var contentRange = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            return contentRange.Text.Length;
        }

        /// <summary>
        /// TextChanged 事件处理方法，用于监控文档字符总长度。
        /// </summary>
        /// <param name="sender">事件发送者，通常是一个 RichTextBox 控件。</param>
        /// <param name="e">事件参数，包含文本更改的信息。</param>
        private void RichTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Enforces the length limit, restarts the debounce timer and logs timing; it also runs
            // with null arguments from the vertical alignment buttons.
            var sw = Stopwatch.StartNew();
            int docLength = 0;
            // The null-conditional operators allow the null TextChangedEventArgs passed by the
            // alignment buttons.
            var changeCount = e?.Changes?.Count ?? 0;
            var addedChars = 0;
            if (e?.Changes != null)
            {
                foreach (var change in e.Changes)
                {
                    addedChars += change.AddedLength;
                }
            }

            // 监控文档字符总长度
            if (sender is RichTextBox richTextBoxObj)
            {
                // Over 15000 characters the tail is removed and the length is measured again for
                // the log.
                docLength = GetDocumentTextLength(richTextBoxObj);
                if (docLength > MAX_LENGTH)
                {
                    DeleteOverflow(richTextBoxObj); // 删除超出部分
                    docLength = GetDocumentTextLength(richTextBoxObj);
                }
            }

            // 启动或重置定时器
            _textChangedTimer.Stop();
            // Stop followed by Start restarts the 600 ms interval, so with typing every 200 ms the
            // save waits until 600 ms after the last key.
            _textChangedTimer.Start();
            // The host is told about activity on every change, before the debounced save, so it
            // can hold its resize state until AiResizeSuppressAfterDebounceSave runs.
            AiResizeSuppressOnTextActivity?.Invoke();
            sw.Stop();
            LogTextEditAsync($"[TextEdit] TextChanged DocumentLength={docLength} Changes={changeCount} AddedLen={addedChars} ElapsedMs={sw.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Character limit for the document, checked after every text change.
        /// </summary>
        private const int MAX_LENGTH = 15000;

        /// <summary>
        /// 删除文档中超出最大长度的文本
        /// </summary>
        /// <param name="rtb">RichTextBox 实例</param>
        private static void DeleteOverflow(RichTextBox rtb)
        {
            // 遍历所有 Run 元素并截断至 MAX_LENGTH
            int remainingLength = MAX_LENGTH;
            // Walks the document counting only run text and cuts at the point where the running
            // total reaches 15000. Example: runs of 10000 and 8000 characters leave 5000 after the
            // first run, so the cut falls 5000 characters into the second run.
            TextPointer p = rtb.Document.ContentStart;

            // If the total never reaches the limit, p walks off the end and becomes null, and
            // nothing is deleted.
            while (p != null && remainingLength > 0)
            {
                if (p.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    string text = p.GetTextInRun(LogicalDirection.Forward);
                    // The limit falls inside this run, so the pointer moves to the exact offset
                    // where removal begins.
                    if (remainingLength <= text.Length)
                    {
                        // 当前 Run 超出限制部分直接移除
                        p = p.GetPositionAtOffset(remainingLength);
                        break;
                    }

                    remainingLength -= text.Length;
                }

                // Steps over element boundaries as well as text, so paragraph and run tags do not
                // count toward the limit.
                p = p.GetNextContextPosition(LogicalDirection.Forward);
            }

            // 清空剩余内容
            if (p != null)
            {
                // Setting Text to empty on the range deletes everything from the cut point to the
                // end of the document, including later paragraphs.
                var range = new TextRange(p, rtb.Document.ContentEnd);
                range.Text = string.Empty;
            }
        }

        /// <summary>
        /// Saves at once instead of waiting for the timer, notifies the host, and then detaches the
        /// timer.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateRichText();
            AiResizeSuppressAfterDebounceSave?.Invoke();
            _textChangedTimer.Stop(); // 退出时停止定时器
            _textChangedTimer.Tick -= OnDebounceTimerElapsed; // 取消订阅    
        }

        /// <summary>
        /// Tears the editor down: clears host callbacks, stops and detaches the timer, blocks the
        /// next save, drops the event subscriptions and resets the size-tracking state.
        /// </summary>
        public void ExitWidget()
        {
            AiResizeSuppressOnTextActivity = null;
            AiResizeSuppressAfterDebounceSave = null;
            _textChangedTimer?.Stop();
            if (_textChangedTimer != null)
            {
                _textChangedTimer.Tick -= OnDebounceTimerElapsed; // 取消订阅
            }

            // UpdateRichText checks this flag first, so a save that is already queued after
            // teardown is skipped once.
            _isStop = true;
            ReleaseLangChangedSubscription();
            if (_textPropertyBaseViewModel != null)
            {
                _textPropertyBaseViewModel.PropertyChanged -= TextPropertyBaseViewModel_PropertyChanged;
            }
            // After the reset, the first CustomFontSize value of the next session always counts as
            // new.
            _lastSelected = string.Empty;
            _selectedFontSize = DefaultFontSize;
        }

        /// <summary>
        /// 从 TextPropertyBaseViewModel 刷新字号下拉框的展示文本（不写回 ViewModel，避免与文本编辑防抖互相触发）。
        /// </summary>
        private void SyncFontSizeDisplayFromViewModel()
        {
            // Displays the view model's size, or the "auto" label in single-line auto mode, in the
            // combo box, with SetValue guarded so nothing is applied to the document.
            if (_textPropertyBaseViewModel == null)
            {
                return;
            }

            var display = _isSingleline && _textPropertyBaseViewModel.IsAutoFontSize
                ? ResourceDictionaryManager.GetResource("Program_Text_AutoFontSize")
                : _textPropertyBaseViewModel.FontSize.ToString();
            // Recording the string as last selected lets the CustomFontSize setter ignore it when
            // the combo box echoes it back.
            _lastSelected = display;
            // The "auto" label does not parse, so _selectedFontSize keeps its previous value in
            // that case.
            if (double.TryParse(display, out var fontSize))
            {
                _selectedFontSize = fontSize;
            }

            _isSettingFontSizeFromCode = true;
            SetValue(CustomFontSizeProperty, display);
            _isSettingFontSizeFromCode = false;
            if (CbxFontSize != null)
            {
                CbxFontSize.Text = display;
            }
        }

        /// <summary>
        /// 模型切换后同步字号等属性到编辑器（只刷新显示/工具栏状态，不回写富文本）。
        /// </summary>
        private void TextPropertyBaseViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only FontSize changes matter here; other view model properties are ignored.
            if (e.PropertyName != nameof(TextPropertyBaseViewModel.FontSize) || _textPropertyBaseViewModel == null)
            {
                return;
            }

            // In single-line auto mode the computed size is applied without touching the display,
            // so the box keeps showing "auto".
            if (_isSingleline && _textPropertyBaseViewModel.IsAutoFontSize)
            {
                _isSettingFontSizeFromCode = true;
                _selectedFontSize = _textPropertyBaseViewModel.FontSize;
                ApplyFontSizeToSelection(_textPropertyBaseViewModel.FontSize, false);
                _isSettingFontSizeFromCode = false;
                return;
            }

            // In other cases the display is updated first and then the size is applied to the
            // current selection; isSelect false avoids selecting the whole document.
            SyncFontSizeDisplayFromViewModel();
            ApplyFontSizeToSelection(_textPropertyBaseViewModel.FontSize, false);
        }

        /// <summary>
        /// Called after each save with the updated RichTextInfo.
        /// </summary>
        private Action<RichTextInfo> _onConfirmAction;
        /// <summary>
        /// Selected widget captured at init; comparing against it stops this editor from writing
        /// into a widget it was not opened for.
        /// </summary>
        private object _originalSelectWidget;
        /// <summary>
        /// Background brush for the editor box, supplied by the host and applied in Init.
        /// </summary>
        private SolidColorBrush _backgroundColor;

        /// <summary>
        /// Saves the editor: makes run font sizes explicit, serializes the FlowDocument to XAML,
        /// converts that into the shared RichTextInfo, copies spacing and vertical alignment, and
        /// passes it to the confirm callback.
        /// </summary>
        private void UpdateRichText()
        {
            // One-shot skip armed by ExitWidget; the flag is cleared so later saves go through.
            if (_isStop)
            {
                _isStop = false;
                return;
            }

            // If the property panel has moved to another widget, nothing is saved and only a
            // diagnostic line is logged.
            if (_textPropertyBaseViewModel?.SelectWidget != _originalSelectWidget)
            {
                SafeLogPlaceholderDiag(
                    $"[TextPlaceholderDiag] UpdateRichText skipped: SelectWidget switched. current={_textPropertyBaseViewModel?.SelectWidget?.GetHashCode()}, original={_originalSelectWidget?.GetHashCode()}");

                return;
            }

            // 保存前把文档默认格式显式落到每个 Run 的本地属性；
            // 否则仅在 XAML 级字符串转换时，空段落/空格的字号会被 XAML 解析成 0，导致重启后变回极小字，
            // 从而坍塌掉组件中心。此处将未显式设置的 Run 强制写回，保证字号往返后保持一致。
            EnsureFontSizeExplicitlySet();
            TryLogUpdateRichTextBegin();

            var converter = new RichTextInfoAndFlowDocConverter();
            // XamlWriter.Save captures the document's elements with their local property values,
            // which is why EnsureFontSizeExplicitlySet runs first.
            var xaml = System.Windows.Markup.XamlWriter.Save(RichTextBox.Document);
            if (_isSingleline && !string.IsNullOrWhiteSpace(xaml))
            {
                // Single-line content has all CR and LF characters removed from the XAML string
                // before conversion.
                xaml = xaml.Replace("\r", string.Empty).Replace("\n", string.Empty);
            }

            // The converter fills the existing _richTextInfo object instead of returning a new
            // one, so the host's reference sees the update.
            converter.ConvertToRichTextInfo(xaml, _richTextInfo, _isSingleline);
            _richTextInfo.LineSpacing = LineSpace;
            _richTextInfo.LetterSpacing = LetterSpace;
            // Must follow the conversion, since it writes into the paragraphs the conversion
            // produced.
            SetVerticalAlignment(_richTextInfo); //对齐方式
            TryLogUpdateRichTextEnd();
            // The callback receives the same instance every time.
            _onConfirmAction?.Invoke(_richTextInfo);
        }

        /// <summary>
        /// Logs the editor's block count, text length and line breaks next to a summary of the
        /// segments before conversion; any failure is logged rather than thrown.
        /// </summary>
        private void TryLogUpdateRichTextBegin()
        {
            try
            {
                if (RichTextBox?.Document == null)
                {
                    SafeLogPlaceholderDiag("[TextPlaceholderDiag] UpdateRichText begin: editorDocument=null");
                    return;
                }

                var editorBlocks = RichTextBox.Document.Blocks.Count;
                var editorText = new TextRange(RichTextBox.Document.ContentStart, RichTextBox.Document.ContentEnd).Text;
                var editorNewLines = editorText.Count(c => c == '\n' || c == '\r');
                var segsBefore = SummarizeRichTextSegs(_richTextInfo);
                SafeLogPlaceholderDiag(
                    $"[TextPlaceholderDiag] UpdateRichText begin: singleLine={_isSingleline}, editorBlocks={editorBlocks}, editorLen={editorText.Length}, editorNewLines={editorNewLines}, richTextFieldIsNull={_richTextInfo?.RichText == null}, beforeSegs={segsBefore}");
            }
            catch (Exception ex)
            {
                SafeLogPlaceholderDiag("[TextPlaceholderDiag] UpdateRichText begin log failed: " + ex.Message);
            }
        }

        private void TryLogUpdateRichTextEnd()
        {
            try
            {
                SafeLogPlaceholderDiag("[TextPlaceholderDiag] UpdateRichText end: afterSegs=" + SummarizeRichTextSegs(_richTextInfo));
            }
            catch (Exception ex)
            {
                SafeLogPlaceholderDiag("[TextPlaceholderDiag] UpdateRichText end log failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Flattens the saved content into "P{paragraph}L{line}S{segment}:[text]" entries joined by
        /// "|", with CR and LF shown escaped and text cut after 32 characters; it returns "null"
        /// when there is no content and "error:" plus a message on failure.
        /// </summary>
        private static string SummarizeRichTextSegs(RichTextInfo richTextInfo)
        {
            try
            {
                if (richTextInfo?.Content?.Paragraphs == null)
                {
                    return "null";
                }

                var parts = new List<string>();
                for (var pi = 0; pi < richTextInfo.Content.Paragraphs.Count; pi++)
                {
                    var paragraph = richTextInfo.Content.Paragraphs[pi];
                    if (paragraph?.Lines == null)
                    {
                        continue;
                    }

                    for (var li = 0; li < paragraph.Lines.Count; li++)
                    {
                        var line = paragraph.Lines[li];
                        if (line?.Segs == null)
                        {
                            continue;
                        }

                        var si = 0;
                        foreach (var seg in line.Segs)
                        {
                            // A null segment or null content is shown as an empty entry.
                            var content = seg?.Content?.Replace("\r", "\\r").Replace("\n", "\\n") ?? string.Empty;
                            // Example: 40 characters of text are logged as the first 32 followed
                            // by an ellipsis.
                            if (content.Length > 32)
                            {
                                content = content.Substring(0, 32) + "…";
                            }

                            parts.Add($"P{pi}L{li}S{si}:[{content}]");
                            si++;
                        }
                    }
                }

                return string.Join("|", parts);
            }
            catch (Exception ex)
            {
                return "error:" + ex.Message;
            }
        }

        /// <summary>
        /// 将 RichTextBox 文档中所有没有显式设置字号的 Run 写回到默认字号，避免在富文本往返序列化后
        /// 文本范围内出现字号为0的字符，导致重启后字行组件中心坍塌。
        /// </summary>
        private void EnsureFontSizeExplicitlySet()
        {
            // Gives every run and span a local font size so that the size survives serialization
            // even when it was only inherited.
            var doc = RichTextBox.Document;
            if (doc == null)
            {
                return;
            }

            // Sizes are taken from the document first, then from the view model, then 20,
            // whichever is first above zero.
            var defaultFontSize = doc.FontSize > 0 ? doc.FontSize : (_textPropertyBaseViewModel?.FontSize ?? DefaultFontSize);
            // Only top-level paragraphs are visited; lists, tables and other block types keep
            // their runs as they are.
            foreach (var block in doc.Blocks)
            {
                if (block is Paragraph para)
                {
                    EnsureInlineFontSize(para.Inlines, defaultFontSize);
                }
            }
        }

        /// <summary>
        /// Recursive pass over an inline collection: runs and spans without a local size get their
        /// effective size, or the inherited default when that is not positive, written locally.
        /// </summary>
        private void EnsureInlineFontSize(InlineCollection inlines, double defaultFontSize)
        {
            foreach (var inline in inlines)
            {
                if (inline is Run run)
                {
                    // ReadLocalValue tells whether a size was set on the element itself, while
                    // FontSize would also return an inherited one.
                    if (run.ReadLocalValue(TextElement.FontSizeProperty) == DependencyProperty.UnsetValue)
                    {
                        // Example: a run inheriting 20 from its paragraph gets 20 written locally,
                        // so its size no longer depends on inheritance.
                        var fs = run.FontSize > 0 ? run.FontSize : defaultFontSize;
                        run.FontSize = fs;
                    }
                }
                else if (inline is Span span)
                {
                    // For spans the effective size is also passed down, so children default to the
                    // span's size and not the paragraph's.
                    var localVal = span.ReadLocalValue(TextElement.FontSizeProperty);
                    double currentSize = defaultFontSize;
                    if (localVal == DependencyProperty.UnsetValue)
                    {
                        currentSize = span.FontSize > 0 ? span.FontSize : defaultFontSize;
                        span.FontSize = currentSize;
                    }
                    else
                    {
                        currentSize = span.FontSize;
                    }
                    // Line breaks, UI containers and other inline types are not changed.
                    EnsureInlineFontSize(span.Inlines, currentSize);
                }
            }
        }

        /// <summary>
        /// Copies the formatting at the selection into the toolbar while _isUpdatingSelection
        /// blocks the property callbacks from writing it back; an empty document instead gets the
        /// defaults applied.
        /// </summary>
        private void RichTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var sw = Stopwatch.StartNew();
            // Set before anything else so that every toolbar property assigned below skips its
            // apply callback.
            _isUpdatingSelection = true;

            try
            {
                // Only acts when the box holds selection focus, so selection changes made from
                // code while a toolbar control has focus do not change the toolbar.
                if (sender is RichTextBox rtb && rtb.IsSelectionActive)
                {
                    var selection = rtb.Selection;

                    #region 如果没有选中任何内容，则应用默认设置：主要用于第一次编辑时，默认是空白的，需要重置

                    // Equal content start and end means an empty document, so the first keystroke
                    // would have no formatting to inherit; the toolbar defaults are written
                    // instead.
                    if (RichTextBox.Document.ContentStart.CompareTo(RichTextBox.Document.ContentEnd) == 0)
                    {
                        ApplySettings();
                        _isUpdatingSelection = false;
                        return;
                    }

                    #endregion


                    // When the selection mixes fonts or colors, the value is unset,
                    // GetSelectionValue returns null and the toolbar keeps its previous choice.
                    var fontFamily = GetSelectionValue<System.Windows.Media.FontFamily>(selection,
                        TextElement.FontFamilyProperty);

                    if (fontFamily != null)
                    {
                        SetSelectFont(GetFontFamily(fontFamily));
                    }

                    var foreground =
                        GetSelectionValue<SolidColorBrush>(selection, Inline.ForegroundProperty);

                    if (foreground != null)
                    {
                        SelectedTextColorBrush = foreground;
                    }

                    var background =
                        GetSelectionValue<SolidColorBrush>(selection, Inline.BackgroundProperty);

                    if (background != null)
                    {
                        SelectedBackColor = background;
                    }

                    // Skipped while Init or a code size change is in progress, so their sizes are
                    // not replaced by the one under the caret.
                    if (!_isSettingFontSizeFromCode)
                    {
                        var fontSize =
                            selection.GetPropertyValue(Inline.FontSizeProperty);
                        // In single-line auto mode the box always shows the "auto" label, whatever
                        // size the text currently has.
                        if (_richTextInfo.IsAutoFontSize && _isSingleline)
                        {
                            CustomFontSize = ResourceDictionaryManager.GetResource("Program_Text_AutoFontSize");
                        }
                        else if (fontSize != null && fontSize != DependencyProperty.UnsetValue)
                        {
                            // Example: a selection entirely at 30 gives "30" through the setter;
                            // mixed sizes return UnsetValue and leave the box as it was.
                            CustomFontSize =
                                fontSize.ToString() == null
                                    ? "8px"
                                    : fontSize.ToString();
                        }
                    }

                    // 加粗、斜体、下划线状态
                    SetToggleState(BoldButton, selection, TextElement.FontWeightProperty,
                        (v) => v.Equals(FontWeights.Bold));
                    // Each toggle shows checked only if the whole selection has the style; mixed
                    // or unset values show unchecked.
                    SetToggleState(ItalicButton, selection, TextElement.FontStyleProperty,
                        (v) => v.Equals(FontStyles.Italic));
                    SetToggleState(UnderlineButton, selection, Inline.TextDecorationsProperty, (res) =>
                    {
                        if (res is TextDecorationCollection decorations)
                        {
                            if (decorations.Count == 0)
                            {
                                return false;
                            }

                            var hasUnder = decorations.Any((td) =>
                                td.Location == TextDecorationLocation.Underline);
                            return hasUnder;
                        }

                        return false;
                    });
                    // Alignment is synced last, from the paragraph at the selection start.
                    SyncHorizontalAlimentFromSelection();
                }
            }
            finally
            {
                _isUpdatingSelection = false;
                sw.Stop();
                var elapsed = sw.ElapsedMilliseconds;
                LogTextEditAsync($"[TextEdit] SelectionChanged ElapsedMs={elapsed}");
            }
        }

        #region common method

        /// <summary>
        /// Maps a WPF family to an entry of the shared font list by protocol name; if none matches
        /// but CustomFontManager knows an existing file for the family, a deletable entry is
        /// created and added to the list, and otherwise null is returned.
        /// </summary>
        private TerminalFontInfo GetFontFamily(System.Windows.Media.FontFamily fontFamily)
        {
            // The list stores protocol names, so the WPF family name is converted before the
            // comparison.
            var fontItem = FontList.FirstOrDefault(x =>
                x.FontFamilyName == WpfFontFamilyLoader.ToProtocolName(fontFamily.ToString()));
            if (fontItem != null)
            {
                return fontItem;
            }

            // Falls back to the manager's path lookup using the family's string form.
            var fontPath = CustomFontManager.Instance.GetFontPath(fontFamily.ToString());
            if (string.IsNullOrEmpty(fontPath) || !FileHelper.IsExistFile(fontPath))
            {
                return null;
            }

            fontItem = new TerminalFontInfo()
            {
                FontFamilyName = fontFamily.ToString(),
                FontDisplayName = fontFamily.ToString(),
                FontPath = fontPath,
                IsCanDelete = true,
                FontFamily = fontFamily
            };

            // The new entry goes into the shared list, so it shows in every font combo box that
            // uses the list.
            FontList.Add(fontItem);

            return fontItem;
        }

        #region 初始化设置

        /// <summary>
        /// Makes the control its own binding source and loads the document only if
        /// InitTextEditControl has already provided one.
        /// </summary>
        private void TextEditWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;
            // Loaded can fire before InitTextEditControl; in that case Init runs only from
            // InitTextEditControl.
            if (_richTextInfo == null)
            {
                return;
            }

            Init();
        }

        /// <summary>
        /// 初始化编辑器内容与工具栏状态
        /// </summary>
        private void Init()
        {
            // Loads the RichTextInfo into the editor and sets up the toolbar; the size guard is
            // held throughout, so none of the size changes made during loading apply to the
            // document.
            EnsureLangChangedSubscribed();
            _isSettingFontSizeFromCode = true;
            try
            {
                // Calling the language handler directly sets the "auto" label for the current
                // language before the list is bound.
                LangChanged(null, CommonAppConfig.AppCurrentLanguage);
                if (_isSingleline)
                {
                    CbxFontSize.ItemsSource = FontSizeListSingle;
                }
                else
                {
                    CbxFontSize.ItemsSource = FontSizeListMulti;
                }

                RichTextBox.Background = _backgroundColor;
                var converter = new RichTextInfoAndFlowDocConverter();
                // The converter receives the current document and returns the one to show; a null
                // result is replaced by an empty document.
                var flowDoc = converter.ConvertToFlowDocument(_richTextInfo, RichTextBox.Document);
                // Assigning LineSpace raises its change callback, which sets paragraph line
                // height; the explicit call below then sets it for the new document.
                LineSpace = (int)_richTextInfo.LineSpacing;
                LetterSpace = _richTextInfo.LetterSpacing;
                RichTextBox.Document = flowDoc ?? new FlowDocument();

                // Line height must be applied after the document is replaced, since paragraph
                // properties belong to the old document until then.
                ApplyTextLineHeightToSelection(LineSpace <= 0 ? DefaultMixLineHeight : LineSpace, false);
                RichTextBox.Focus();
                // If the box could not take focus, the font under the selection is still copied
                // into the toolbar, because SelectionChanged ignores unfocused boxes.
                if (!RichTextBox.IsFocused)
                {
                    var fontFamily = GetSelectionValue<System.Windows.Media.FontFamily>(RichTextBox.Selection,
                        TextElement.FontFamilyProperty);
                    if (fontFamily != null)
                    {
                        SetSelectFont(GetFontFamily(fontFamily));
                    }
                }

                // The localized placeholder text is used to detect content that is only the
                // placeholder.
                var defaultText =
                    ResourceDictionaryManager.GetResource("Program_Text_PleaseInput");
                var isDefaultText = false;
                // Content counts as placeholder when there are no paragraphs, or one paragraph
                // with no lines, or one line with no segments, or one line whose only segment
                // equals the placeholder text.
                if (_richTextInfo?.Content?.Paragraphs == null || _richTextInfo.Content.Paragraphs.Count == 0)
                {
                    isDefaultText = true;
                }
                else if (_richTextInfo.Content.Paragraphs.Count == 1)
                {
                    var paragraph = _richTextInfo.Content.Paragraphs[0];
                    if (paragraph.Lines.Count == 0)
                    {
                        isDefaultText = true;
                    }
                    else if (paragraph.Lines.Count == 1)
                    {
                        if (paragraph.Lines[0].Segs.Count == 1)
                        {
                            if (paragraph.Lines[0].Segs[0].Content == defaultText)
                            {
                                isDefaultText = true;
                            }
                        }
                        else if (paragraph.Lines[0].Segs.Count == 0)
                        {
                            isDefaultText = true;
                        }
                    }
                }

                // Placeholder content is selected entirely so that the first keystroke replaces
                // it; real content gets the caret at the end, scrolled into view.
                if (isDefaultText)
                {
                    RichTextBox.SelectAll();
                }
                else
                {
                    RichTextBox.Selection.Select(RichTextBox.Document.ContentEnd, RichTextBox.Document.ContentEnd);
                    RichTextBox.ScrollToEnd();
                }

                // Unknown or empty values leave the box's current vertical alignment unchanged.
                if (_richTextInfo.VerTextAlignment == "CENTER")
                {
                    RichTextBox.VerticalContentAlignment = VerticalAlignment.Center;
                    RichTextBox.VerticalAlignment = VerticalAlignment.Center;
                }
                else if (_richTextInfo.VerTextAlignment == "TOP")
                {
                    RichTextBox.VerticalContentAlignment = VerticalAlignment.Top;
                    RichTextBox.VerticalAlignment = VerticalAlignment.Top;
                }
                else if (_richTextInfo.VerTextAlignment == "BOTTOM")
                {
                    RichTextBox.VerticalContentAlignment = VerticalAlignment.Bottom;
                    RichTextBox.VerticalAlignment = VerticalAlignment.Bottom;
                }

                SyncFontSizeDisplayFromViewModel();
                // Alignment sync is queued at Background priority so it reads the selection after
                // the selection and scroll changes above have been handled.
                Dispatcher.BeginInvoke(new Action(SyncHorizontalAlimentFromSelection), DispatcherPriority.Background);
            }
            finally
            {
                // Released in finally, so an exception during loading does not leave user size
                // changes blocked.
                _isSettingFontSizeFromCode = false;
            }
        }

        /// <summary>
        /// 设置当前字体
        /// </summary>
        /// <param name="obj"></param>
        private void SetSelectFont(TerminalFontInfo obj)
        {
            // Sets the property without triggering an apply, then shows the same item in the combo
            // box; a null font clears both.
            SetSelectedFontFamilyInternal(obj);
            CbxFontFamily.SelectedItem = obj;
        }

        /// <summary>
        /// The flag is only set around SetValue, which runs the change callback synchronously, so
        /// OnFontFamilyChanged sees it set.
        /// </summary>
        private void SetSelectedFontFamilyInternal(TerminalFontInfo font)
        {
            _isSettingFontFamilyFromCode = true;
            SetValue(SelectedFontFamilyProperty, font);
            _isSettingFontFamilyFromCode = false;
        }

        /// <summary>
        /// Returns null when the selection mixes values (UnsetValue) or when the value is not of
        /// type T.
        /// </summary>
        private static T GetSelectionValue<T>(TextSelection selection, DependencyProperty property) where T : class
        {
            var value = selection.GetPropertyValue(property);
            if (value == DependencyProperty.UnsetValue)
            {
                return default(T);
            }

            return value as T;
        }

        /// <summary>
        /// Shows a toggle as checked only when the selection has one value that checkFunc accepts;
        /// mixed values give unchecked.
        /// </summary>
        private static void SetToggleState(System.Windows.Controls.Primitives.ToggleButton button,
            TextSelection selection,
            DependencyProperty property, Func<object, bool> checkFunc)
        {
            var value = selection.GetPropertyValue(property);
            if (value == DependencyProperty.UnsetValue)
            {
                button.IsChecked = false;
                return;
            }

            button.IsChecked = checkFunc.Invoke(value);
        }

        #endregion

        #region 加载自定义字体

        /// <summary>
        /// Bound from the view; LoadFonts assigns it.
        /// </summary>
        public ICommand SelectFontCommand { get; set; }

        /// <summary>
        /// Lets the user pick a .ttf file, registers it, adds it to the shared list, registers it
        /// with the renderer, and selects and applies it.
        /// </summary>
        public void OnSelectFontCommand(object obj)
        {
            var dialog = new OpenFileDialog();
            // Only files ending in .ttf are offered.
            dialog.Filter = "(*.ttf)|*.ttf";
            if (dialog.ShowDialog() == true)
            {
                var filePath = dialog.FileName;
                // A null result is reported as a failed add, and nothing else is changed.
                var font = CustomFontManager.AddFontToSystem(filePath);

                if (font == null)
                {
                    //这个字体已存在
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("FontAddFail"), ResultType.Error);
                }
                else
                {
                    //添加到集合中
                    var fontItem = new TerminalFontInfo
                    {
                        FontFamilyName = font.ToString(),
                        FontDisplayName = font.ToString(),
                        FontPath = filePath,
                        FontFamily = WpfFontFamilyLoader.Create(filePath, font.Name)
                    };
                    // The entry is added to the shared list, the manager's lookup and
                    // RtPreviewDll, in that order, so both the list and the lookup know the font
                    // before it is applied.
                    FontList.Add(fontItem);
                    //更新协议缓存
                    CustomFontManager.Instance.AddFont(fontItem.FontFamilyName, fontItem.FontPath);
                    //设置渲染器
                    RtPreviewDll.AddSystemFont(fontItem.FontPath, fontItem.FontFamilyName);

                    // The font is applied to the selection, or to the whole document when nothing
                    // is selected.
                    SetSelectFont(fontItem);
                    CheckSelection();
                    ApplyFontFamilyToSelection(fontItem);
                }
            }
        }

        # endregion

        #region 编辑字号

        /// <summary>
        /// On losing focus, numeric text is clamped and applied and automatic sizing is turned off;
        /// other text turns it on in single-line mode and off in multi-line mode. Example: "600"
        /// becomes 512.
        /// </summary>
        private void CbxFontSize_OnLostFocus(object sender, EventArgs e)
        {
            // double parsing accepts decimals such as "20.5", unlike the integer checks in the
            // other focus handlers.
            if (sender is ComboBox combo && double.TryParse(combo.Text, out double fontSize))
            {
                fontSize = ClampFontSize(fontSize);
                CustomFontSize = fontSize.ToString();
                ApplyFontSizeToSelection(fontSize);
                _richTextInfo.IsAutoFontSize = false;
            }
            else
            {
                _richTextInfo.IsAutoFontSize = _isSingleline;
            }
        }

        /// <summary>
        /// Created lazily on first access and reused afterwards.
        /// </summary>
        private ICommand _editComboBoxInputFocusedCommand;

        public ICommand EditComboBoxInputFocusedCommand
        {
            get
            {
                return _editComboBoxInputFocusedCommand
                       ?? (_editComboBoxInputFocusedCommand = new DelegateCommand<object>(OnEditComboBoxInputFocusedCommand,
                           arg => { return true; }));
            }
        }

        /// <summary>
        /// Gets the input's focus state as a bool: when focus is lost and the text is an integer,
        /// the size is clamped and applied; otherwise automatic sizing follows whether the text is
        /// non-integer in single-line mode.
        /// </summary>
        private void OnEditComboBoxInputFocusedCommand(object obj)
        {
            // Example: "20.5" fails the integer parse, so in single-line mode it counts as
            // automatic.
            if (int.TryParse(CustomFontSize, out var fontSize) && obj is bool isFocused && !isFocused)
            {
                fontSize = (int)ClampFontSize(fontSize);
                CustomFontSize = fontSize.ToString();
                ApplyFontSizeToSelection(fontSize);
                _richTextInfo.IsAutoFontSize = false;
            }
            else
            {
                _richTextInfo.IsAutoFontSize = _isSingleline &&
                                                     !int.TryParse(CustomFontSize, out _);
            }
        }

        #endregion

        #region 删除自定义字体

        private ICommand _deleteFontCommand;

        /// <summary>
        /// Created lazily on first access; it can always execute.
        /// </summary>
        public ICommand DeleteFontCommand
        {
            get
            {
                return _deleteFontCommand ?? (_deleteFontCommand = new DelegateCommand<object>(OnDeleteFontCommand,
                    arg => { return true; }));
            }
        }

        /// <summary>
        /// Asks for confirmation in a yes/no dialog and, if confirmed, removes the font from the
        /// manager and the shared list and refreshes the combo box.
        /// </summary>
        private void OnDeleteFontCommand(object obj)
        {
            if (obj is TerminalFontInfo fontItem)
            {
                var dialog = new DialogWindow(true);
                // The dialog is shown only if its DataContext is the expected view model;
                // otherwise the call does nothing.
                if (dialog.DataContext is DialogBoxViewModel itemModel)
                {
                    itemModel.SetDialogType(DialogType.YesNo, "");
                    itemModel.Content = string.Format(
                        ResourceDictionaryManager.GetResource("Program_Font_DeleteTip1") ??
                        string.Empty);
                    itemModel.ContentTip = ResourceDictionaryManager.GetResource("Program_Font_DeleteTip2");
                    itemModel.TipsVisibility = Visibility.Visible;

                    // 确认逻辑：删除字体
                    itemModel.ConfirmCallback = () =>
                    {
                        // Removal runs only in the confirm callback; declining leaves the font in
                        // place.
                        CustomFontManager.Instance.RemoveFont(fontItem.FontFamilyName);
                        FontList.Remove(fontItem);
                        // The list raises no change, so the font box is refreshed to show the font gone.
                        CbxFontFamily.Items.Refresh();
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
                    };
                    dialog.ShowDialog();
                }
            }
        }

        #endregion

        /// <summary>
        /// Enter is only logged and then handled by the box as usual; Tab is taken over so that it
        /// inserts a tab character instead of moving focus.
        /// </summary>
        private void RichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                try
                {
                    if (RichTextBox?.Document == null)
                    {
                        SafeLogPlaceholderDiag("[TextPlaceholderDiag] Enter pressed: editorDocument=null");
                    }
                    else
                    {
                        var blocksBefore = RichTextBox.Document.Blocks.Count;
                        var text = new TextRange(RichTextBox.Document.ContentStart, RichTextBox.Document.ContentEnd).Text;
                        SafeLogPlaceholderDiag($"[TextPlaceholderDiag] Enter pressed: singleLine={_isSingleline}, blocksBefore={blocksBefore}, textLen={text.Length}");
                    }
                }
                catch (Exception ex)
                {
                    SafeLogPlaceholderDiag("[TextPlaceholderDiag] Enter log failed: " + ex.Message);
                }
            }

            // The selection is cleared first, so a selected range is replaced by a single tab.
            if (e.Key == Key.Tab)
            {
                var selection = RichTextBox.Selection;
                if (!selection.IsEmpty)
                {
                    selection.Text = string.Empty;
                }

                // 插入制表符
                RichTextBox.Selection.Text = "\t";
                RichTextBox.CaretPosition = RichTextBox.Selection.End; // 移动光标到插入文本的末尾
                // Marking the key handled stops the default Tab focus move.
                e.Handled = true; // 防止事件继续传播
            }
        }

        /// <summary>
        /// 将剪贴板文本按段落拆分为多个 Run 插入到当前光标位置。
        /// </summary>
        public static void PasteAsMultipleRuns(RichTextBox richTextBox)
        {
            // Splits clipboard text on CRLF, CR or LF (with a one-second regex timeout) and
            // inserts each piece as a run in its own paragraph, formatted with the box's own font,
            // size, color and weight. Example: "ab\n\ncd" puts "ab" in the current paragraph
            // followed by an empty paragraph and a paragraph holding "cd".
            string clipboardText = Clipboard.GetText();
            if (string.IsNullOrEmpty(clipboardText))
            {
                return;
            }

            // 如果当前有选中内容，则先清空
            if (!richTextBox.Selection.IsEmpty)
            {
                richTextBox.Selection.Text = string.Empty;
            }

            // 防止文档为空
            if (richTextBox.Document == null)
            {
                richTextBox.Document = new FlowDocument();
            }

            // If the caret is not in a paragraph, a new paragraph is added to the end of the
            // document and insertion starts there.
            TextPointer caret = richTextBox.CaretPosition;
            Paragraph currentParagraph = caret.Paragraph;

            // 如果没有 Paragraph 则创建一个
            if (currentParagraph == null)
            {
                currentParagraph = new Paragraph();
                richTextBox.Document.Blocks.Add(currentParagraph);
                caret = currentParagraph.ContentStart;
            }

            // 用正则表达式按段落拆分 (支持 \r\n 或 \n)
            var paragraphs = Regex.Split(clipboardText, @"\r\n|\r|\n", RegexOptions.None, TimeSpan.FromSeconds(1));

            // 用于记录最后插入后的光标位置
            TextPointer lastInsertionPos = caret;

            // Pieces are processed in order, and currentParagraph always points at the paragraph
            // that receives the next piece.
            for (int i = 0; i < paragraphs.Length; i++)
            {
                // An empty piece, from consecutive line breaks, becomes a new empty paragraph, and
                // following text goes after it.
                if (string.IsNullOrEmpty(paragraphs[i]))
                {
                    // 如果是空段落，插入一个新的空 Paragraph
                    var paraEmpty = new Paragraph();
                    richTextBox.Document.Blocks.InsertAfter(currentParagraph, paraEmpty);
                    currentParagraph = paraEmpty;
                    lastInsertionPos = currentParagraph.ContentStart;
                }
                else
                {
                    // 将这一段创建为单独的 Run
                    var newRun = new Run(paragraphs[i])
                    {
                        FontFamily = richTextBox.FontFamily,
                        FontSize = richTextBox.FontSize,
                        Foreground = richTextBox.Foreground,
                        FontWeight = richTextBox.FontWeight
                    };

                    // 从当前光标处开始，将 Run 插入到段落里
                    var parentInline = lastInsertionPos.Parent as Inline;
                    // Inside a run the new run goes after that run; at a paragraph start the
                    // pointer's parent is the paragraph itself, so the run is appended.
                    if (parentInline != null)
                    {
                        // 如果光标所在是 Run 的内部，我们先在此 Run 后插入
                        currentParagraph.Inlines.InsertAfter(parentInline, newRun);
                    }
                    else
                    {
                        // 否则直接添加到段落末尾
                        currentParagraph.Inlines.Add(newRun);
                    }

                    // 记录光标插入后的位置
                    lastInsertionPos = newRun.ContentEnd;

                    // 如果还没处理完所有段落，则在后面新建一个 Paragraph，用来接下一段文字
                    if (i < paragraphs.Length - 1)
                    {
                        // Every non-final piece opens the next paragraph, so the following piece
                        // starts a new line.
                        var paraNext = new Paragraph();
                        richTextBox.Document.Blocks.InsertAfter(currentParagraph, paraNext);
                        currentParagraph = paraNext;
                        lastInsertionPos = currentParagraph.ContentStart;
                    }
                }
            }

            // 最后光标定位到插入内容的末尾
            SetCaretPositionSafely(richTextBox, lastInsertionPos);
        }

        /// <summary>
        /// 安全地设置光标位置，若遇到错误则将光标移到文档末尾。
        /// </summary>
        private static void SetCaretPositionSafely(RichTextBox richTextBox, TextPointer preferredPosition)
        {
            // Moves the caret to the preferred pointer; if it cannot be used with this document,
            // the caret goes to the end of the document.
            if (richTextBox.Document == null)
            {
                richTextBox.Document = new FlowDocument();
            }

            // CompareTo throws when the pointer belongs to another document, which sends control
            // to the fallback.
            try
            {
                // 尝试先检查该位置是否可用
                _ = preferredPosition.CompareTo(richTextBox.Document.ContentStart);
                richTextBox.CaretPosition = preferredPosition;
            }
            catch (Exception)
            {
                // 若报错，则退回到文档末尾
                richTextBox.CaretPosition = richTextBox.Document.ContentEnd;
            }
        }

        /// <summary>
        /// Scrolls the toolbar strip fully right.
        /// </summary>
        private void rightBtn_Click(object sender, RoutedEventArgs e)
        {
            scroll.ScrollToRightEnd();
        }

        private void leftBtn_Click(object sender, RoutedEventArgs e)
        {
            scroll.ScrollToLeftEnd();
        }

        /// <summary>
        /// In multi-line mode the size box accepts only digit keys, Backspace, Delete, Left, Right
        /// and Ctrl+A; in single-line mode keys are not filtered.
        /// </summary>
        private void CbxFontSize_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 处理菜单栏禁止输入功能
            if (_isSingleline)
            {
                return;
            }
            // 仅允许数字、退格、删除、左右方向键及 Ctrl+A
            var modf = ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) ==
                        ModifierKeys.Control);
            var keyA = e.Key == Key.A;
            var isBack = e.Key == Key.Back;
            var isDelete = e.Key == Key.Delete;
            var keyLeft = e.Key == Key.Left;
            var keyRight = e.Key == Key.Right;
            //允许字符串为数字
            if (!(e.Key >= Key.D0 && e.Key <= Key.D9
                                  || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                && !isBack
                && !isDelete
                && !keyLeft
                && !keyRight
                && !(modf && keyA))
            {
                // Marking other keys handled keeps them out of the text, so the size text stays
                // numeric.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Replaces empty or non-integer text when focus leaves: single-line shows the "auto" label
        /// again, multi-line shows "20".
        /// </summary>
        private void CbxFontSize_LostFocus(object sender, RoutedEventArgs e)
        {
            // The integer check means decimal text such as "20.5" is also reset.
            if (string.IsNullOrWhiteSpace(CbxFontSize.Text) || !int.TryParse(CbxFontSize.Text, out _))
            {
                if (_isSingleline)
                {
                    CbxFontSize.Text = ResourceDictionaryManager.GetResource("Program_Text_AutoFontSize");
                }
                else
                {
                    CbxFontSize.Text = DefaultFontSize.ToString();
                }
            }
        }

        #endregion
    }
}
