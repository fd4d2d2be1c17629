/*
 * Backs the property panel of a text widget. It copies a widget's rich-text metadata
 * (RichTextInfo) into bindable properties, writes user edits back into that metadata, pushes each
 * change to the widget's TextWidgetPreview and then calls SaveWidgetData. Loading runs through
 * OnSetWidgetData and UpdateTextInfoAttr with OnPropertyChanged detached and _isResetPropertity
 * raised, while _isUpdate mutes the audio setters, so reloaded values are not written straight
 * back. Afterwards most edits reach the model only through the switch in OnPropertyChanged; the
 * audio setters write their own fields. A static ConditionalWeakTable keyed by the DisplayStyle
 * object, shared by every instance, keeps a widget's static play duration while it plays in scroll
 * or page mode, and restores it on return.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Brireria.Core.Program.Models.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using System.Windows.Controls;
using brireria.Core.Device.Model;
using brireria.Core.Device.Model.Device;
using FontFamily = System.Drawing.FontFamily;
using System.Runtime.CompilerServices;

namespace Brireria.UI.Program.ViewModel.RightProperty.Text
{
    /// <summary>
    /// Derived panels reach this class only through the protected constructor, which wires the
    /// language handler and the font command. They also inherit the OnPropertyChanged dispatch,
    /// which they may override. The current widget arrives through the OnSetWidgetData override,
    /// and its device model through OnSetDeviceModel.
    /// </summary>
    public abstract class TextPropertyBaseViewModel : WidgetPropertyBaseViewModel
    {
        /// <summary>
        /// 字体大小上限（防止过大导致渲染问题）
        /// </summary>
        private const int MaxFontSize = 512;

        /// <summary>
        /// 滚动速度等级默认值 1-10
        /// </summary>
        private const int DefaultScrollSpeedLevel = 3;

        /// <summary>
        /// 滚动速度默认值 像素/秒
        /// </summary>
        private const int DefaultScrollSpeedPixel = 160;

        /// <summary>
        /// 自动适配字体高度比例
        /// </summary>
        private const double AutoFontSizeScale = 0.72;

        /// <summary>
        /// 自动适配字体高度计算范围最小值
        /// </summary>
        private const double AutoFontSizeScaleMin = AutoFontSizeScale - 0.05;

        /// <summary>
        /// 自动适配字体高度计算范围最大值
        /// </summary>
        private const double AutoFontSizeScaleMax = AutoFontSizeScale + 0.05;

        #region 播报属性

        /// <summary>
        /// 是否开启播报效果
        /// </summary>
        private bool _isAudioEnable;

        /// <summary>
        /// Each audio setter follows one pattern. It stores and announces the value, then copies it
        /// into TextInfo.Content.AudioAttribute and saves, but only when a text is loaded and
        /// _isUpdate is true. In this setter the save also reaches OnPropertyChanged, whose
        /// IsAudioEnable case recomputes the JT preview duration.
        /// </summary>
        public bool IsAudioEnable
        {
            get => _isAudioEnable;
            set
            {
                SetProperty(ref _isAudioEnable, value);
                // During loading, UpdateTextInfoAttr clears _isUpdate, so values read from
                // AudioAttribute are not copied back onto the same object or saved.
                if (TextInfo != null && _isUpdate)
                {
                    TextInfo.Content.AudioAttribute.Enable = value;
                    SaveWidgetData();
                }
            }
        }

        /// <summary>
        /// 是否播完再切换至下一节目内容
        /// </summary>
        private bool _isCompleteBroadcastChecked;

        public bool IsCompleteBroadcastChecked
        {
            get => _isCompleteBroadcastChecked;
            set
            {
                SetProperty(ref _isCompleteBroadcastChecked, value);
                if (TextInfo != null && _isUpdate)
                {
                    TextInfo.Content.AudioAttribute.IsTextSync = value;
                    SaveWidgetData();
                }
            }
        }

        /// <summary>
        /// 播报次数
        /// </summary>
        private int _audioAttributePlayCount;

        public int AudioAttributePlayCount
        {
            get => _audioAttributePlayCount;
            set
            {
                SetProperty(ref _audioAttributePlayCount, value);
                if (TextInfo != null && _isUpdate)
                {
                    TextInfo.Content.AudioAttribute.PlayCount = value;
                    SaveWidgetData();
                }
            }
        }

        /// <summary>
        /// 发音人集合
        /// </summary>
        private ObservableCollection<MemberValue> _speakerList = new ObservableCollection<MemberValue>();

        public ObservableCollection<MemberValue> SpeakerList
        {
            get => _speakerList;
            set => SetProperty(ref _speakerList, value);
        }

        /// <summary>
        /// 选中的发音人
        /// </summary>
        private MemberValue _selectedSpeaker;

        public MemberValue SelectedSpeaker
        {
            get => _selectedSpeaker;
            set
            {
                SetProperty(ref _selectedSpeaker, value);
                // Only value.Mvalue goes into the model, so the value is expected to be non-null
                // whenever a text is loaded and _isUpdate is true.
                if (TextInfo != null && _isUpdate)
                {
                    TextInfo.Content.AudioAttribute.Speaker = value.Mvalue;
                    SaveWidgetData();
                }
            }
        }

        /// <summary>
        /// 播报音量
        /// </summary>
        private int _audioAttributeVolume;

        public int AudioAttributeVolume
        {
            get => _audioAttributeVolume;
            set
            {
                SetProperty(ref _audioAttributeVolume, value);
                if (TextInfo != null && _isUpdate)
                {
                    TextInfo.Content.AudioAttribute.Volume = value;
                    SaveWidgetData();
                }
            }
        }

        /// <summary>
        /// 播报语速
        /// </summary>
        private int _audioAttributeSpeechRate;

        public int AudioAttributeSpeechRate
        {
            get => _audioAttributeSpeechRate;
            set
            {
                SetProperty(ref _audioAttributeSpeechRate, value);
                if (TextInfo != null && _isUpdate)
                {
                    TextInfo.Content.AudioAttribute.Speed = value;
                    SaveWidgetData();
                }
            }
        }

        /// <summary>
        /// 播报语调
        /// </summary>
        private int _audioAttributeIntonation;

        public int AudioAttributeIntonation
        {
            get => _audioAttributeIntonation;
            set
            {
                SetProperty(ref _audioAttributeIntonation, value);
                if (TextInfo != null && _isUpdate)
                {
                    TextInfo.Content.AudioAttribute.Intonation = value;
                    SaveWidgetData();
                }
            }
        }

        #endregion

        protected TextPropertyBaseViewModel()
        {
            // The panel follows application language switches so that the localized option lists
            // can be refreshed by LangChanged.
            CommonAppConfig.AppLanguageChanged += LangChanged;
            // The font dialog first opens on the desktop; after a successful pick it reopens in
            // the folder of the last chosen file.
            _lastSelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            SelectFontCommand = new DelegateCommand<object>(OnSelectFontCommand);
            // The chain assigns through the property setter first, and then writes the same
            // instance to the backing field.
            _speakerList = SpeakerList = new ObservableCollection<MemberValue>(MemberValue.GetSpeakerList());
            // The first speaker is the default selection, so MemberValue.GetSpeakerList must
            // return at least one entry or indexing throws.
            _selectedSpeaker = SpeakerList[0];
        }

        /// <summary>
        /// Refreshes the speaker, entry-animation and scroll-type lists after a language change.
        /// Each list is copied into a plain List that holds the same MemberValue objects, so any
        /// change UpdateMember makes to those objects shows in the bound collections. Raising both
        /// the collection and its selection makes bindings re-read the items and the selected text.
        /// Any exception is logged and ends the refresh, so the notifications after the failing
        /// step are skipped.
        /// </summary>
        private void LangChanged(object sender, Config.LanguageType e)
        {
            try
            {
                NLogHelper.LogDebug($"TextPropertyBaseViewModel LangChanged {e}");
                var list = SpeakerList.Select(item => item).ToList();
                MemberValue.UpdateMember(list);
                RaisePropertyChanged(nameof(SpeakerList));
                RaisePropertyChanged(nameof(SelectedSpeaker));
                list = InAnimationTypeList.Select(item => item).ToList();
                MemberValue.UpdateMember(list);
                RaisePropertyChanged(nameof(InAnimationTypeList));
                RaisePropertyChanged(nameof(SelectedAnimationType));
                list = ScrollTypeList.Select(item => item).ToList();
                MemberValue.UpdateMember(list);
                RaisePropertyChanged(nameof(ScrollTypeList));
                RaisePropertyChanged(nameof(SelectedScrollType));
            }
            catch (Exception exception)
            {
                NLogHelper.LogError("多语言异常", exception);
            }
        }

        /// <summary>
        /// 文本属性
        /// </summary>

        public RichTextInfo TextInfo { get; set; }

        /// <summary>
        /// 区分是否播报及转化后的保存时间属性
        /// </summary>
        private bool _isUpdate = true;

        /// <summary>
        /// 选择字体命令
        /// </summary>
        public ICommand SelectFontCommand { get; set; }

        /// <summary>
        /// 选择字体
        /// </summary>
        /// <param name="obj"></param>
        public void OnSelectFontCommand(object obj)
        {
            // Adds a TrueType font picked by the user. The dialog accepts only .ttf files. The
            // chosen folder is remembered even when no widget is selected, but the font is
            // registered only while a widget is selected.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "(*.ttf)|*.ttf"
            };
            if (!string.IsNullOrWhiteSpace(_lastSelectedPath))
            {
                openFileDialog.InitialDirectory = _lastSelectedPath;
            }

            if (openFileDialog.ShowDialog() != true) return;

            var fileName = openFileDialog.FileName;
            _lastSelectedPath = System.IO.Path.GetDirectoryName(fileName);
            if (SelectWidget == null) return;

            // A null family means the font could not be loaded, so the user sees a localized error
            // popup and nothing is added to the list.
            FontFamily fontFamily = CustomFontManager.AddFontToSystem(fileName);
            if (fontFamily == null)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("FontAddFail"), ResultType.Error,
                    3, null, null);
                return;
            }

            var fontInfo = new TerminalFontInfo
            {
                FontFamilyName = fontFamily.Name,
                FontDisplayName = fontFamily.Name,
                FontPath = fileName,
                FontFamily = WpfFontFamilyLoader.Create(fileName, fontFamily.Name),
                IsCanDelete = true
            };
            // The comparison uses the exact family name, which is case-sensitive. On a match the
            // font stays out of the shared list and out of RtPreviewDll, even though
            // AddFontToSystem has already run for it.
            if (!TerminalFontInfoList.ToList().Exists(r => r.FontFamilyName.Equals(fontInfo.FontFamilyName)))
            {
                // TerminalFontInfoList is the CustomFontManager singleton's AllFontList, so the
                // new font becomes visible to every panel that reads that list.
                TerminalFontInfoList.Add(fontInfo);
                RtPreviewDll.AddSystemFont(fontInfo.FontPath, fontInfo.FontFamilyName);
            }
        }

        /// <summary>
        /// 是否单行文本
        /// </summary>
        private bool _isSingleLineText;

        public bool IsSingleLineText
        {
            get => _isSingleLineText;
            set
            {
                // SetProperty returns true only on a real change, so the dependent visibility is
                // re-announced only then.
                if (SetProperty(ref _isSingleLineText, value))
                {
                    RaisePropertyChanged(nameof(IsPageSwitchRadioVisible));
                }
            }
        }

        /// <summary>
        /// 翻页播放方式是否可见（单行文本需设备支持）
        /// </summary>
        public bool IsPageSwitchRadioVisible
        {
            get
            {
                // Multi-line text always offers page switching; single-line text offers it only
                // when the current device model reports support for it.
                if (!IsSingleLineText) return true;
                return _deviceModel.IsSupportSingleLinePageSwitch();
            }
        }

        /// <summary>
        /// 动画类型集合
        /// </summary>
        private ObservableCollection<MemberValue> _InAnimationTypeList = new ObservableCollection<MemberValue>();

        /// <summary>
        /// 动画类型集合
        /// </summary>
        public ObservableCollection<MemberValue> InAnimationTypeList
        {
            get => _InAnimationTypeList;
            set => SetProperty(ref _InAnimationTypeList, value);
        }

        /// <summary>
        /// 选中的动画类型
        /// </summary>
        private MemberValue _selectedInAnimationType;

        public MemberValue SelectedAnimationType
        {
            get => _selectedInAnimationType;
            set
            {
                SetProperty(ref _selectedInAnimationType, value);

                // Only the entry whose ResourceKey is "AnimationType1" disables the
                // maximum-duration input. Every other entry, and a null selection, enables it.
                if (value?.ResourceKey is "AnimationType1")
                {
                    IsMaxAnimationEnabled = false;
                }
                else
                {
                    IsMaxAnimationEnabled = true;
                }
            }
        }

        /// <summary>
        /// 最大特效时长是否可用
        /// </summary>
        private bool _isMaxAnimationEnabled;

        public bool IsMaxAnimationEnabled
        {
            get => _isMaxAnimationEnabled;
            set => SetProperty(ref _isMaxAnimationEnabled, value);
        }

        /// <summary>
        /// 最大特效时长（毫秒）
        /// </summary>
        private double _maxInAnimDuration = 10000; // 默认最大10秒

        /// <summary>
        /// The 10000 ms starting value holds until PageRemainDuration first changes. From then on
        /// UpdateMaxInAnimDuration keeps this cap equal to the page dwell time.
        /// </summary>
        public double MaxInAnimDuration
        {
            get => _maxInAnimDuration;
            set => SetProperty(ref _maxInAnimDuration, value);
        }

        /// <summary>
        /// 更新最大特效时长
        /// </summary>
        private void UpdateMaxInAnimDuration()
        {
            // Copies the int dwell time into the double cap. It is called from the
            // PageRemainDuration setter only after a real change.
            MaxInAnimDuration = PageRemainDuration;
        }

        /// <summary>
        /// 滚动类型集合
        /// </summary>
        private ObservableCollection<MemberValue> _scrollTypeList;

        public ObservableCollection<MemberValue> ScrollTypeList
        {
            get => _scrollTypeList;
            set => SetProperty(ref _scrollTypeList, value);
        }

        /// <summary>
        /// 选中的滚动类型
        /// </summary>

        private MemberValue _selectedScrollType;

        public MemberValue SelectedScrollType
        {
            get => _selectedScrollType;
            set => SetProperty(ref _selectedScrollType, value);
        }

        /// <summary>
        /// 字体列表
        /// </summary>

        private List<TerminalFontInfo> TerminalFontInfoList => CustomFontManager.Instance.AllFontList;
        /// <summary>
        /// Folder of the last font file picked in OnSelectFontCommand, used as the dialog's
        /// starting directory.
        /// </summary>
        private string _lastSelectedPath;

        private TerminalFontInfo _selectedFont;

        public TerminalFontInfo SelectedFont
        {
            get => _selectedFont;
            set => SetProperty(ref _selectedFont, value);
        }

        private ScrollEffect _scrollEffect;

        /// <summary>
        /// Holds the same ScrollEffect object as TextInfo's ScrollAttributes.Effect, not a copy.
        /// UpdateTextInfoAttr moves ScrollEffect_PropertyChanged from the old object to the new one
        /// whenever the widget changes.
        /// </summary>
        public ScrollEffect ScrollEffect
        {
            get => _scrollEffect;
            set => SetProperty(ref _scrollEffect, value, false);
        }

        /// <summary>
        /// Pixel speed and level speed are kept apart because Effect.Speed holds only one of them
        /// at a time, chosen by SpeedByPixelEnable. Keeping both lets a mode toggle in
        /// ScrollEffect_PropertyChanged restore the other value.
        /// </summary>
        private int _scrollSpeedPixel;

        public int ScrollSpeedPixel
        {
            get => _scrollSpeedPixel;
            set => SetProperty(ref _scrollSpeedPixel, value);
        }

        private int _scrollSpeedLevel;

        public int ScrollSpeedLevel
        {
            get => _scrollSpeedLevel;
            set => SetProperty(ref _scrollSpeedLevel, value);
        }

        #region 文本颜色相关

        private SolidColorBrush _fontBackgroundColor = new SolidColorBrush(Colors.Transparent);

        /// <summary>
        /// 文字背景色
        /// </summary>
        public SolidColorBrush FontBackgroundColor
        {
            get => _fontBackgroundColor;
            set => SetProperty(ref _fontBackgroundColor, value);
        }


        /// <summary>
        /// Red matches the fallback in GetFontColor, which is used when the text has no single
        /// uniform colour.
        /// </summary>
        private SolidColorBrush _fontColor = new SolidColorBrush(Colors.Red);

        /// <summary>
        /// 文字颜色
        /// </summary>
        public SolidColorBrush FontColor
        {
            get => _fontColor;
            set => SetProperty(ref _fontColor, value);
        }

        private SolidColorBrush _backgroundColor = new SolidColorBrush(Colors.Transparent);

        /// <summary>
        /// 背景颜色
        /// </summary>
        public SolidColorBrush BackgroundColor
        {
            get => _backgroundColor;
            set => SetProperty(ref _backgroundColor, value);
        }

        #endregion

        #region 类型相关

        private string _playerType = string.Empty;

        /// <summary>
        /// Holds a SwitchingType name such as "STATIC", "SCROLL" or "PAGE_SWITCH", compared as a
        /// string by the duration flags. The PlayerType case in OnPropertyChanged parses it back
        /// into the enum.
        /// </summary>
        public string PlayerType
        {
            get => _playerType;
            set
            {
                if (SetProperty(ref _playerType, value, false))
                {
                    // 播放方式改变时，刷新播放时长输入框的可用状态
                    RaisePropertyChanged(nameof(IsDurationVisible));
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                }
            }
        }

        /// <summary>
        /// 设备模型（用于判断能力集）
        /// </summary>
        private DeviceModel _deviceModel;

        /// <summary>
        /// 设置选中设备或区域的设备型号（用于更新播放时长输入框的可用状态）
        /// </summary>
        /// <param name="deviceModel">设备型号，null 表示重置为默认状态</param>
        public override void OnSetDeviceModel(DeviceModel deviceModel)
        {
            base.OnSetDeviceModel(deviceModel);
            // The device model feeds IsDurationEnabled and IsPageSwitchRadioVisible, so all three
            // flags are raised after it changes. The branch that follows only logs whether the
            // device supports page duration.
            _deviceModel = deviceModel;
            // 设备型号变化时，通知播放时长输入框可用状态变化
            if (deviceModel != null)
            {
                var supportResult = deviceModel.IsSupportPageDuration();
                NLogHelper.LogDebug(
                    $"文本媒体播放时长控制：设备 {deviceModel.Sn} (产品: {deviceModel.ProductName}) 是否支持页面按时长播放: {supportResult}");
            }
            else
            {
                NLogHelper.LogDebug("文本媒体播放时长控制：设备模型为空，使用默认能力集（不支持页面按时长播放）");
            }

            RaisePropertyChanged(nameof(IsDurationVisible));
            RaisePropertyChanged(nameof(IsDurationEnabled));
            RaisePropertyChanged(nameof(IsPageSwitchRadioVisible));
        }

        public bool IsDurationVisible
        {
            get
            {
                // JT widgets hide the play-duration input entirely; every other widget shows it.
                if (IsJt) return false;
                return true;
            }
        }

        /// <summary>
        /// 播放时长输入框的禁用状态：
        /// - 静态：始终可用
        /// - 滚动：根据能力集设置
        /// - 页面：根据能力集设置
        /// </summary>
        public bool IsDurationEnabled
        {
            // Worked cases: for a JT widget the result is false. For "STATIC" it is true. For
            // "SCROLL" or "PAGE_SWITCH" the input is enabled only when the device does not support
            // page-duration playback, so a supporting device gives false. An empty or unknown
            // PlayerType gives true.
            get
            {
                if (IsJt) return false;
                if (PlayerType == nameof(SwitchingType.STATIC))
                {
                    return true;
                }

                if (PlayerType == nameof(SwitchingType.SCROLL) ||
                    PlayerType == nameof(SwitchingType.PAGE_SWITCH))
                {
                    return !_deviceModel.IsSupportPageDuration();
                }

                return true;
            }
        }

        /// <summary>
        /// The new modifier hides the base property, so these extra notifications fire only when
        /// IsJt is set through a reference typed as this class or a subclass. Setting it through a
        /// base-class reference changes the value without refreshing the duration flags.
        /// </summary>
        public new bool IsJt
        {
            get => base.IsJt;
            set
            {
                if (base.IsJt != value)
                {
                    base.IsJt = value;
                    RaisePropertyChanged(nameof(IsDurationVisible));
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                }
            }
        }

        #endregion

        /// <summary>
        /// 是否自动适配字体大小
        /// </summary>
        private bool _isAutoFontSize;

        /// <summary>
        /// When this changes, OnPropertyChanged recomputes FontSize from the container height. It
        /// also persists IsAutoFontSize &amp;&amp; IsSingleLineText, so multi-line text never
        /// stores auto sizing as on.
        /// </summary>
        public bool IsAutoFontSize
        {
            get => _isAutoFontSize;
            set => SetProperty(ref _isAutoFontSize, value);
        }

        private bool _isTextAntialiasing;

        public bool IsTextAntialiasing
        {
            get => _isTextAntialiasing;
            set => SetProperty(ref _isTextAntialiasing, value);
        }

        private int _fontSize;

        /// <summary>
        /// 字体大小
        /// </summary>
        public int FontSize
        {
            get => _fontSize;
            set => SetProperty(ref _fontSize, value);
        }

        private string _horizontalAliment = string.Empty;

        public string HorizontalAliment
        {
            get => _horizontalAliment;
            set
            {
                // This setter raises the change notification without comparing values. Setting the
                // same string again still runs the HorizontalAliment case in OnPropertyChanged,
                // which rewrites every paragraph and saves.
                _horizontalAliment = value;
                RaisePropertyChanged(nameof(HorizontalAliment));
            }
        }

        private string _verticalAliment = string.Empty;

        public string VerticalAliment
        {
            get => _verticalAliment;
            set
            {
                // Like HorizontalAliment, this setter notifies even when the value is unchanged,
                // so each assignment reapplies the alignment to every paragraph and saves.
                _verticalAliment = value;
                RaisePropertyChanged(nameof(VerticalAliment));
            }
        }

        #region 行距/字距/文本偏移

        private int _letterSpacing;

        /// <summary>
        /// 字距
        /// </summary>
        public int LetterSpacing
        {
            get => _letterSpacing;
            set => SetProperty(ref _letterSpacing, value);
        }

        /// <summary>
        /// Mirrors TextOffset.YOffset. TextOffset_PropertyChanged writes the backing field
        /// directly, so a change coming from the model does not re-enter the OnPropertyChanged
        /// branch that writes YOffset back.
        /// </summary>
        private int _offsetByTop = 0;

        /// <summary>
        /// 垂直偏移量
        /// </summary>
        public int OffsetByTop
        {
            get => _offsetByTop;
            set => SetProperty(ref _offsetByTop, value);
        }

        /// <summary>
        /// 文本偏移量
        /// </summary>
        private OffsetAttributes _textOffset;

        public OffsetAttributes TextOffset
        {
            get => _textOffset;
            // The private setter leaves OnSetWidgetData in charge of this reference, so it can
            // detach TextOffset_PropertyChanged from the old object before replacing it.
            private set => SetProperty(ref _textOffset, value);
        }

        private double _lineSpacing;

        /// <summary>
        /// 行距
        /// </summary>
        public double LineSpacing
        {
            get => _lineSpacing;
            set => SetProperty(ref _lineSpacing, value);
        }

        /// <summary>
        /// Collapsed for single-line widgets, where line spacing has no use; UpdateTextInfoAttr
        /// sets it from widgetData.singleLine.
        /// </summary>
        private Visibility _lineSpacingVisibility;

        public Visibility LineSpacingVisibility
        {
            get => _lineSpacingVisibility;
            set => SetProperty(ref _lineSpacingVisibility, value);
        }

        #endregion

        private int _pageRemainDuration;

        /// <summary>
        /// 页驻留时长
        /// </summary>
        public int PageRemainDuration
        {
            get => _pageRemainDuration;
            set
            {
                // On a real change the effect-duration cap follows the new dwell time, and a
                // longer current effect is cut down to it. For example, an effect of 3000 with the
                // dwell time set to 2000 becomes 2000.
                if (SetProperty(ref _pageRemainDuration, value))
                {
                    // 页驻留时长改变时，更新最大特效时长的限制
                    UpdateMaxInAnimDuration();

                    // 如果当前特效时长超过了新的页驻留时长，需要调整
                    if (InAnimationDuration > value)
                    {
                        InAnimationDuration = value;
                    }
                }
            }
        }

        private long _inAnimationDuration;

        /// <summary>
        /// 特效时长
        /// </summary>
        public long InAnimationDuration
        {
            get => _inAnimationDuration;
            set
            {
                // Clamps the effect duration to the page dwell time, but only when a dwell time
                // greater than 0 is known. With a dwell time of 5000, an input of 8000 is stored
                // as 5000 and logged. With a dwell time of 0, any value is stored unchanged.
                var actualValue = value;
                
                // 检查是否超过页驻留时长
                if (PageRemainDuration > 0 && actualValue > PageRemainDuration)
                {
                    actualValue = PageRemainDuration;
                    
                    // 记录日志（但不弹提示，因为用户可能还在输入过程中）
                    NLogHelper.LogDebug($"特效时长 {value}ms 超过每页时长 {PageRemainDuration}ms，已自动调整为 {actualValue}ms");
                }
                else
                {
                    actualValue = value;
                }
                
                SetProperty(ref _inAnimationDuration, actualValue);
            }
        }

        #region Command

        /// <summary>
        /// Created lazily on first access and reused afterwards.
        /// </summary>
        private ICommand _editTextCommand;

        /// <summary>
        /// 编辑文本命令
        /// </summary>
        public ICommand EditTextCommand => _editTextCommand ??= new DelegateCommand<object>(OnEditTextAction);

        /// <summary>
        /// 编辑文本 Action
        /// </summary>
        public Action<TextPropertyBaseViewModel> EditTextAction { get; set; }

        /// <summary>
        /// 编辑文本  处理内容
        /// </summary>
        /// <param name="obj"></param>
        private void OnEditTextAction(object obj)
        {
            // Does nothing until metadata is loaded. The actual editor is supplied from outside
            // through EditTextAction, which receives this view model and may be unset.
            if (TextInfo == null) return;

            EditTextAction?.Invoke(this);
        }

        /// <summary>
        /// 垂直对齐
        /// </summary>
        /// <param name="res"></param>
        public void VerAction(string res)
        {
            // Public entry points for alignment, taking the same strings that the alignment
            // commands pass.
            VerticalAliment = res;
        }


        /// <summary>
        /// 水平对齐
        /// </summary>
        /// <param name="res"></param>
        public void HorAction(string res)
        {
            HorizontalAliment = res;
        }


        /// <summary>
        /// 确认编辑文本
        /// </summary>

        public Action<RichTextInfo> OnConfirm()
        {
            // Returns the callback to run when the text editor confirms. It replaces TextInfo and
            // the widget's metadata, reloads every panel property from the new text and forces
            // each paragraph's background to the panel background colour. It then refreshes the
            // preview and saves. SaveWidgetData runs even when no widget is selected.
            return richTextInfo =>
            {
                TextInfo = richTextInfo;
                if (SelectWidget != null)
                {
                    // Detaching first keeps the reload in UpdateTextInfoAttr from running the
                    // OnPropertyChanged write-back and save for every property it sets.
                    PropertyChanged -= OnPropertyChanged;
                    SelectWidget.Metadata = richTextInfo;
                    UpdateTextInfoAttr(SelectWidget);
                    if (TextInfo?.Content?.Paragraphs != null)
                    {
                        foreach (var paragraph in TextInfo.Content.Paragraphs)
                        {
                            // 设置播报背景色与节目背景色一致
                            paragraph.BackgroundColor = ColorHelper.ColorToHex(BackgroundColor.Color);
                        }

                    }


                    PropertyChanged += OnPropertyChanged;
                    var widgetPreview = GetTextPreviewWidget();
                    widgetPreview?.setSource(richTextInfo.Content);
                }

                SaveWidgetData();
            };
        }

        /// <summary>
        /// 播放方式
        /// </summary>
        private ICommand _displayTypeCheckCommand;

        public ICommand DisplayTypeCheckCommand => _displayTypeCheckCommand ??=
            new DelegateCommand<object>(DisplayTypeCheckAction);

        private void DisplayTypeCheckAction(object obj)
        {
            // Only string parameters that parse as a SwitchingType are accepted; anything else
            // leaves PlayerType unchanged. Storing switchType.ToString() keeps the canonical enum
            // name even if the parameter was spelled differently.
            if (obj is string resourceKey && Enum.TryParse(resourceKey, out SwitchingType switchType))
                PlayerType = switchType.ToString();
        }

        private ICommand _horizontalAlimentCommand;

        /// <summary>
        /// 横向对齐命令
        /// </summary>
        public ICommand HorizontalAlimentCommand => _horizontalAlimentCommand ??=
            new DelegateCommand<object>(OnHorizontalAlimentAction);

        private void OnHorizontalAlimentAction(object obj)
        {
            // Non-string command parameters are ignored. A string is stored as given and applied
            // to all paragraphs by OnPropertyChanged.
            if (obj is string resourceKey)
            {
                HorizontalAliment = resourceKey;
            }
        }

        private ICommand _verticalAlimentCommand;

        /// <summary>
        /// 纵向对齐命令
        /// </summary>
        public ICommand VerticalAlimentCommand => _verticalAlimentCommand ??=
            new DelegateCommand<object>(OnVerticalAlimentAction);

        private void OnVerticalAlimentAction(object obj)
        {
            // Non-string command parameters are ignored. A string is stored as given and applied
            // to all paragraphs by OnPropertyChanged.
            if (obj is string resourceKey)
            {
                VerticalAliment = resourceKey;
            }
        }

        #endregion

        public override void OnWidgetDoubleClick()
        {
            base.OnWidgetDoubleClick();
            // Double-clicking the selected widget opens the same editor as EditTextCommand, after
            // the base class has handled the click.
            if (SelectWidget != null)
            {
                OnEditTextAction(null);
            }
        }

        /// <summary>
        /// 是否正在重置属性中,true:不会触发保存
        /// </summary>
        private bool _isResetPropertity;
        /// <summary>
        /// True while RestoreStaticPlayDuration writes widget.Duration. WidgetDataOnPropertyChanged
        /// checks it so the restored value is not recorded again as a new static duration.
        /// </summary>
        private bool _isRestoringStaticPlayDuration;

        protected override void OnSetWidgetData(WidgetData widgetData)
        {
            if (widgetData == null) return;

            // Handlers are removed before loading so that reselecting the same widget does not
            // subscribe them twice. This also keeps them from firing while UpdateTextInfoAttr
            // rewrites every property.
            PropertyChanged -= OnPropertyChanged;
            widgetData.PropertyChanged -= WidgetDataOnPropertyChanged;
            if (_textOffset != null)
            {
                _textOffset.PropertyChanged -= TextOffset_PropertyChanged;
            }

            TextInfo = widgetData.GetMetadata<RichTextInfo>();
            if (TextInfo != null)
            {
                // Removing before adding guarantees exactly one MetaData_PropertyChanged
                // subscription on this metadata object, however often the widget is selected.
                TextInfo.PropertyChanged -= MetaData_PropertyChanged;
                UpdateTextInfoAttr(widgetData);
                TextInfo.PropertyChanged += MetaData_PropertyChanged;
            }

            // Any missing link in the chain leaves TextOffset null, and then no offset handler is
            // attached.
            TextOffset = TextInfo?.Content?.DisplayStyle?.TextOffset;
            if (TextOffset != null)
            {
                TextOffset.PropertyChanged += TextOffset_PropertyChanged;
            }

            // Handlers are reattached only after every property holds the loaded value, so later
            // user edits reach OnPropertyChanged and the widget's Duration changes reach
            // WidgetDataOnPropertyChanged.
            PropertyChanged += OnPropertyChanged;
            widgetData.PropertyChanged += WidgetDataOnPropertyChanged;
        }

        private void WidgetDataOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Handles Duration changes. A positive duration set while the widget plays STATIC, and
            // not during a restore, is recorded as its static duration. The JT preview duration is
            // then refreshed and the widget saved with duration recalculation.
            if (e.PropertyName == nameof(WidgetData.Duration))
            {
                if (!_isRestoringStaticPlayDuration
                    && PlayerType == nameof(SwitchingType.STATIC)
                    && SelectWidget != null
                    && SelectWidget.Duration > 0)
                {
                    SaveStaticPlayDuration(SelectWidget, TextInfo?.Content?.DisplayStyle);
                }

                SetJtWidgetDuration();
                SaveWidgetDataWithDurationRecalculate(true);
            }
        }

        private void TextOffset_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any change on the offset object copies YOffset into the backing field without a
            // notification, moves the preview, and saves. A null offset gives 0.
            var originalValue = TextOffset?.YOffset ?? 0;
            _offsetByTop = originalValue;
            var textPreview = GetTextPreviewWidget();
            textPreview?.setVerticalOffset(originalValue);
            SaveWidgetData();
        }

        /// <summary>
        /// 获取当前编辑控件的所有同类控件
        /// </summary>
        /// <returns></returns>
        protected override IEnumerable<WidgetData> GetCurrentTypeWidgets()
        {
            // Text widgets are counted separately for single-line and multi-line. Only widgets of
            // the same Type and singleLine value as the selection are returned, and the result is
            // null without a container.
            return SelectWidgetContainer?.Contents.Widgets.Where(x => x.Type == SelectWidget?.Type &&
                                                                      x.singleLine == SelectWidget?.singleLine);
        }

        /// <summary>
        /// Loads every panel property from TextInfo, with _isResetPropertity set so
        /// OnPropertyChanged does not write values back. The order matters. Missing Content,
        /// DisplayStyle and PageSwitchAttributes objects are created before they are read.
        /// PlayerType is set before the static duration is recorded. PageRemainDuration is set
        /// before InAnimationDuration, so the new dwell time clamps the effect duration.
        /// ScrollEffect is set before the speeds that read it.
        /// </summary>
        private void UpdateTextInfoAttr(WidgetData widgetData)
        {
            if (TextInfo == null) return;
            _isResetPropertity = true;
            IsSingleLineText = widgetData.singleLine;
            // The title is built from a localized format string and the widget's one-based
            // position, for example the third single-line text widget gets 3.
            WidgetOrderName = string.Format(IsSingleLineText
                ? ResourceDictionaryManager.GetResource("Program_SingleLineText")
                : ResourceDictionaryManager.GetResource("Program__MultilineText"), GetWidgetIndex());
            IsAutoFontSize = TextInfo.IsAutoFontSize;
            IsTextAntialiasing = TextInfo.TextAntialiasing;
            SelectedAnimationType = GetInAnimationType(TextInfo);
            TextInfo.Content ??= new RichTextContent();
            TextInfo.Content.DisplayStyle ??= new DisplayStyle(isSingleLine: IsSingleLineText);
            TextInfo.Content.DisplayStyle.PageSwitchAttributes ??= new();
            PlayerType = GetPlayerType(TextInfo);
            InitStaticPlayDuration(widgetData, PlayerType == nameof(SwitchingType.STATIC), TextInfo.Content.DisplayStyle);
            OffsetByTop = TextInfo.Content.DisplayStyle.TextOffset?.YOffset ?? 0;
            PageRemainDuration = TextInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration;
            TextInfo.Content.DisplayStyle.PageSwitchAttributes.InAnimation ??= new();

            //特效时长
            InAnimationDuration = TextInfo.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Duration;
            // An animation type that is not in the list is replaced by the first list entry, and
            // that entry's Mvalue, or 0 for an empty list, is written back into the model.
            var inAnimationTypeValue =
                InAnimationTypeList.FirstOrDefault(x => x.Mvalue == TextInfo.Content.DisplayStyle?.PageSwitchAttributes
                    ?.InAnimation?.Type);
            //兜底默认
            if (inAnimationTypeValue == null)
            {
                inAnimationTypeValue = InAnimationTypeList.FirstOrDefault();
                TextInfo.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Type = inAnimationTypeValue?.Mvalue ?? 0;
            }

            // Overrides the earlier SelectedAnimationType assignment, which ran before the
            // page-switch objects were created.
            SelectedAnimationType = inAnimationTypeValue;
            SelectedScrollType = GetScrollAnimType(TextInfo);

            SelectedFont = GetSelectFontInfo(TextInfo);

            if (ScrollEffect != null)
            {
                // Detaches from the previous widget's scroll effect so its later changes no longer
                // touch this panel.
                ScrollEffect.PropertyChanged -= ScrollEffect_PropertyChanged;
                ScrollEffect = null;
            }

            ScrollEffect = TextInfo.Content.DisplayStyle?.ScrollAttributes?.Effect;
            if (ScrollEffect != null)
            {
                ScrollEffect.PropertyChanged += ScrollEffect_PropertyChanged;
            }

            // Both speeds are recomputed from the newly bound ScrollEffect, so this must come
            // after the assignment above.
            ScrollSpeedPixel = GetScrollSpeedPixel();
            ScrollSpeedLevel = GetScrollSpeedLevel();

            //字体颜色类
            FontColor = GetFontColor(TextInfo);
            FontBackgroundColor = GetFontBackgroundColor(TextInfo);
            //背景颜色
            BackgroundColor = GetBackgroundColor(widgetData);
            //文本属性
            FontSize = GetFontSize(TextInfo);
            HorizontalAliment = GetHorizontalAliment(TextInfo);
            VerticalAliment = GetVerticalAliment(TextInfo);
            LetterSpacing = GetLetterSpacing(TextInfo);
            LineSpacing = GetLineSpacing(TextInfo);
            LineSpacingVisibility = widgetData.singleLine ? Visibility.Collapsed : Visibility.Visible;
            // Cleared before the audio block, which relies on _isUpdate instead of this flag.
            _isResetPropertity = false;
            //语音播报
            if (IsJt && TextInfo.Content.AudioAttribute != null)
            {
                _isUpdate = false;
                IsAudioEnable = TextInfo.Content.AudioAttribute.Enable;
                IsCompleteBroadcastChecked = TextInfo.Content.AudioAttribute.IsTextSync;
                AudioAttributePlayCount = TextInfo.Content.AudioAttribute.PlayCount;
                AudioAttributeVolume = TextInfo.Content.AudioAttribute.Volume;
                AudioAttributeSpeechRate = TextInfo.Content.AudioAttribute.Speed;
                AudioAttributeIntonation = TextInfo.Content.AudioAttribute.Intonation;
                // A stored speaker value missing from the list falls back to the first speaker.
                var selectedSpeaker =
                    SpeakerList.FirstOrDefault(item => item.Mvalue == TextInfo.Content.AudioAttribute.Speaker) ??
                    SpeakerList[0];
                SelectedSpeaker = selectedSpeaker;
                _isUpdate = true;
            }
        }

        private void ScrollEffect_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts to edits made directly on the bound ScrollEffect. IsHeadTail goes straight to
            // the preview. Toggling SpeedByPixelEnable swaps Speed to the kept value for the new
            // mode; for example, pixel 160 and level 3 give Speed 160 after switching to pixel
            // mode. Every property change ends in a save.
            if (nameof(ScrollEffect.IsHeadTail) == e.PropertyName)
            {
                GetTextPreviewWidget()?.setScrollIsEndToEnd(ScrollEffect?.IsHeadTail ?? false);
            }
            else if (nameof(ScrollEffect.SpeedByPixelEnable) == e.PropertyName)
            {
                var textWidgetPreview = GetTextPreviewWidget();
                // During a reload the stored Speed is kept as loaded rather than replaced by a
                // panel value.
                if (ScrollEffect != null && !_isResetPropertity)
                {
                    ScrollEffect.Speed =
                        ScrollEffect.SpeedByPixelEnable ? ScrollSpeedPixel : ScrollSpeedLevel;
                }


                textWidgetPreview?.setScrollSpeed(ScrollEffect?.SpeedByPixelEnable ?? false,
                    ScrollEffect?.Speed ?? 0);
            }

            SaveWidgetData();
        }

        /// <summary>
        /// 获取当前进入动画类型
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private MemberValue GetInAnimationType(RichTextInfo textInfo)
        {
            // Matches the stored animation type against each entry's Mvalue. With no stored
            // animation or no match, the first entry is used, or null if the list is empty.
            MemberValue result = null;
            if (textInfo?.Content?.DisplayStyle?.PageSwitchAttributes?.InAnimation is not null)
            {
                result = InAnimationTypeList.FirstOrDefault(x =>
                    x.Mvalue == textInfo.Content.DisplayStyle.PageSwitchAttributes?.InAnimation?.Type);
            }

            return result ?? InAnimationTypeList.FirstOrDefault();
        }

        /// <summary>
        /// 获取当前滚动模式
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private MemberValue GetScrollAnimType(RichTextInfo textInfo)
        {
            // Matches the effect's MoveType, compared as an int, against Mvalue, falling back to
            // the first scroll type. ScrollTypeList must be assigned before this runs.
            MemberValue result = null;
            if (textInfo?.Content?.DisplayStyle?.ScrollAttributes?.Effect is not null)
            {
                result = ScrollTypeList.FirstOrDefault(x =>
                    x.Mvalue == (int)textInfo.Content.DisplayStyle.ScrollAttributes.Effect.MoveType);
            }

            return result ?? ScrollTypeList.FirstOrDefault();
        }

        /// <summary>
        /// 获取选中设置字体
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private TerminalFontInfo GetSelectFontInfo(RichTextInfo textInfo)
        {
            // A font is selected only when every text run names the same first family. Runs
            // without a family count as a distinct null value. For example, two Arial runs find
            // the Arial entry, while Arial plus an unset run gives null. An empty run list also
            // gives null.
            TerminalFontInfo result = null;
            if (textInfo?.Content?.TextAttributes != null)
            {
                var fontFamilyList = textInfo.Content.TextAttributes.Select(x => x.TextInfo?.Font?.Family?.FirstOrDefault()).Distinct().ToList();
                if (fontFamilyList.Count == 1)
                {
                    result = TerminalFontInfoList.FirstOrDefault(x => x.FontFamilyName == fontFamilyList.FirstOrDefault());
                }
            }

            return result;
        }

        /// <summary>
        /// 获取文字颜色
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private SolidColorBrush GetFontColor(RichTextInfo textInfo)
        {
            SolidColorBrush result = null;
            if (textInfo?.Content?.TextAttributes != null)
            {
                // Runs without a colour are ignored. Exactly one distinct colour string is needed,
                // so mixed colours, or the same colour written in different hex case, fall back to
                // red.
                var textColorList = textInfo.Content.TextAttributes.Select(x => x.TextInfo?.TextColor).Where(x => x != null)
                    .Distinct().ToList();
                if (textColorList.Count == 1)
                {
                    result = new SolidColorBrush(ColorHelper.HexToColor(textColorList.FirstOrDefault()));
                }
            }

            return result ?? new SolidColorBrush(Colors.Red);
        }

        /// <summary>
        /// 获取文字背景色
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private SolidColorBrush GetFontBackgroundColor(RichTextInfo textInfo)
        {
            SolidColorBrush result = null;
            if (textInfo?.Content?.TextAttributes != null)
            {
                // Unlike the text colour, this takes the first non-null background even when the
                // runs differ; only runs with no background at all fall back to transparent.
                var backgroundColorList = textInfo.Content.TextAttributes.Select(x => x.TextInfo?.BackgroundColor)
                    .Where(x => x != null).Distinct().ToList();
                if (backgroundColorList.Count > 0)
                {
                    result = new SolidColorBrush(ColorHelper.HexToColor(backgroundColorList.First()));
                }
            }

            return result ?? new SolidColorBrush(Colors.Transparent);
        }

        /// <summary>
        /// 获取背景色
        /// </summary>
        /// <param name="widgetData"></param>
        /// <returns></returns>
        private SolidColorBrush GetBackgroundColor(WidgetData widgetData)
        {
            SolidColorBrush result = null;
            if (widgetData != null)
            {
                // A widget that exists always yields a brush built from its stored hex background;
                // transparent is used only when widgetData is null.
                result = new SolidColorBrush(ColorHelper.HexToColor(widgetData.BackgroundColor));
            }

            return result ?? new SolidColorBrush(Colors.Transparent);
        }

        /// <summary>
        /// 获取播放方式
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private string GetPlayerType(RichTextInfo textInfo)
        {
            var type = textInfo?.Content?.DisplayStyle?.Type;
            // Text without a stored display type is treated as STATIC.
            return type is not null ? type.ToString() : SwitchingType.STATIC.ToString();
        }

        /// <summary>
        /// 是否自动字体大小
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private bool IsAutoFontSizeImpl(RichTextInfo textInfo)
        {
            // Auto sizing is recognised only for single-line widgets in a container with a
            // positive height. It holds when font size divided by container height lies within
            // AutoFontSizeScale ± 0.05, that is 0.67 to 0.77.
            if (SelectWidget?.singleLine != true)
            {
                return false;
            }

            if (SelectWidgetContainer?.Layout?.heightNum == null || SelectWidgetContainer?.Layout?.heightNum <= 0)
            {
                return false;
            }

            double fontTop = GetFontSize(textInfo) / SelectWidgetContainer.Layout.heightNum;
            return fontTop >= AutoFontSizeScaleMin && fontTop <= AutoFontSizeScaleMax;
        }

        /// <summary>
        /// 获取字体大小
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private int GetFontSize(RichTextInfo textInfo)
        {
            // With auto sizing stored on, the current FontSize property is returned instead of the
            // stored sizes, so a computed size is not replaced. Otherwise the first non-null size
            // in run order is used. With no runs or no sizes the result is 20.
            if (textInfo?.Content?.TextAttributes != null)
            {
                var sizeList = textInfo.Content.TextAttributes.Select(x => x.TextInfo?.Font.Size).Where(x => x != null)
                    .Distinct().ToList();
                if (textInfo.IsAutoFontSize)
                {
                    return FontSize;
                }

                if (sizeList.Count > 0)
                {
                    return sizeList.First() ?? 20;
                }
            }

            return 20;
        }

        /// <summary>
        /// 获取水平对齐方式
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private string GetHorizontalAliment(RichTextInfo textInfo)
        {
            // Single-line text defaults to centred and multi-line text to left. An empty alignment
            // on the first paragraph is filled with that default in the model itself; later
            // paragraphs are not read.
            string defaultValue = SelectWidget?.singleLine == true
                ? "CENTER"
                : "LEFT";

            if (textInfo?.Content?.Paragraphs == null)
            {
                return defaultValue;
            }

            var paragraph = textInfo.Content.Paragraphs.FirstOrDefault();
            if (paragraph == null)
            {
                return defaultValue;
            }

            if (string.IsNullOrEmpty(paragraph.HorizontalAlignment))
            {
                paragraph.HorizontalAlignment = defaultValue;
            }

            return paragraph.HorizontalAlignment;
        }

        /// <summary>
        /// 获取垂直对齐方式
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private string GetVerticalAliment(RichTextInfo textInfo)
        {
            // Vertical alignment defaults to "CENTER". As with the horizontal case, an empty value
            // on the first paragraph is written into the model.
            if (textInfo?.Content?.Paragraphs == null)
            {
                return "CENTER";
            }

            var paragraph = textInfo.Content.Paragraphs.FirstOrDefault();
            if (paragraph == null)
            {
                return "CENTER";
            }

            if (string.IsNullOrEmpty(paragraph.VerticalAlignment))
            {
                paragraph.VerticalAlignment = "CENTER";
            }

            return paragraph.VerticalAlignment;
        }

        /// <summary>
        /// 获取文本字距
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private int GetLetterSpacing(RichTextInfo textInfo)
        {
            // Reads only the first paragraph; an empty paragraph list gives 0.
            return textInfo.Content.Paragraphs.FirstOrDefault()?.LetterSpacing ?? 0;
        }

        /// <summary>
        /// 获取文本行距
        /// </summary>
        /// <param name="textInfo"></param>
        /// <returns></returns>
        private float GetLineSpacing(RichTextInfo textInfo)
        {
            // Reads only the first paragraph's float spacing, which the LineSpacing property
            // widens to double.
            return textInfo.Content.Paragraphs.FirstOrDefault()?.LineSpacing ?? 0f;
        }

        /// <summary>
        /// 获取滚动速度像素（从效果参数读取）
        /// </summary>
        /// <returns></returns>
        private int GetScrollSpeedPixel()
        {
            if (ScrollEffect == null)
            {
                return DefaultScrollSpeedPixel;
            }

            // A stored Speed counts as pixels only in pixel mode; otherwise 160 is used. The
            // result is clamped to 1–500, for example 800 becomes 500 and 0 becomes 1.
            int speed = ScrollEffect.SpeedByPixelEnable ? ScrollEffect.Speed : DefaultScrollSpeedPixel;
            // 限制范围1-500像素/秒
            return Math.Min(Math.Max(1, speed), 500);
        }

        /// <summary>
        /// 获取滚动速度等级（从效果参数读取）
        /// </summary>
        /// <returns></returns>
        private int GetScrollSpeedLevel()
        {
            if (ScrollEffect == null)
            {
                return DefaultScrollSpeedLevel;
            }

            // A stored Speed counts as a level only in level mode; pixel mode yields the default
            // 3. The result is clamped to 1–10.
            int speed = ScrollEffect.SpeedByPixelEnable ? DefaultScrollSpeedLevel : ScrollEffect.Speed;
            // 限制范围1-10
            return Math.Min(Math.Max(1, speed), 10);
        }

        public void OnContainerLayoutHeightPropertyChanged(int height)
        {
            // The new height is passed explicitly, so the container's stored height is not read;
            // UpdateFontSize ignores it unless auto sizing is on.
            UpdateFontSize(height);
        }

        /// <summary>
        /// 获取富文本数据修改响应方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void MetaData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var textPreview = GetTextPreviewWidget();

            // Only a RichText change re-sends content to the preview, using the widget's current
            // metadata. Every metadata property change ends in a save.
            if (e.PropertyName == nameof(RichTextInfo.RichText) && SelectWidget != null)
            {
                if (SelectWidget?.Metadata is RichTextInfo richTextInfo)
                {
                    textPreview?.setSource(richTextInfo.Content);
                }
            }

            SaveWidgetData();
        }

        /// <summary>
        /// 属性监听
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Central write-back for panel edits. Each case copies the property into the metadata
            // unless a reload is in progress, refreshes the preview, and breaks to the final
            // SaveWidgetData. When a when guard fails, or a property has no case, nothing is
            // written but the save still runs. Only the selection and visibility-flag names return
            // without saving.
            if (SelectWidget == null) return;
            var textPreview = GetTextPreviewWidget();
            switch (e.PropertyName)
            {
                case nameof(SelectedFont) when SelectedFont == null:
                    break;
                case nameof(IsAutoFontSize):
                    if (!_isResetPropertity)
                    {
                        UpdateFontSize();
                    }

                    if (TextInfo != null)
                    {
                        TextInfo.IsAutoFontSize = IsAutoFontSize && IsSingleLineText;
                    }

                    break;
                // Applies one size to every text run, replacing any per-run sizes the editor
                // produced.
                case nameof(FontSize) when TextInfo?.Content.TextAttributes != null:
                    if (!_isResetPropertity)
                    {
                        foreach (var textAttribute in TextInfo.Content.TextAttributes)
                        {
                            textAttribute.TextInfo.Font.Size = FontSize;
                        }
                    }

                    textPreview?.setSource(TextInfo.Content);
                    break;
                // The panel background becomes the widget background and every paragraph's
                // background. The preview then reads the widget's stored value, which during a
                // reload is the one already on the widget.
                case nameof(BackgroundColor) when SelectWidget != null:
                    if (!_isResetPropertity)
                    {
                        SelectWidget.BackgroundColor = ColorHelper.ColorToHex(BackgroundColor.Color);
                        // 同步修改播报背景色
                        if (TextInfo?.Content?.Paragraphs != null)
                        {
                            foreach (var paragraph in TextInfo.Content.Paragraphs)
                            {
                                paragraph.BackgroundColor = ColorHelper.ColorToHex(BackgroundColor.Color);
                            }
                        }
                    }
                    textPreview?.setBackgroundColor(SelectWidget.BackgroundColor);
                    break;
                case nameof(FontColor) when TextInfo?.Content.TextAttributes != null:
                    if (!_isResetPropertity)
                    {
                        foreach (var textAttribute in TextInfo.Content.TextAttributes)
                        {
                            textAttribute.TextInfo.TextColor = ColorHelper.ColorToHex(FontColor.Color);
                        }
                    }

                    textPreview?.setSource(TextInfo.Content);
                    break;
                case nameof(FontBackgroundColor) when TextInfo?.Content.TextAttributes != null:
                    if (!_isResetPropertity)
                    {
                        foreach (var textAttribute in TextInfo.Content.TextAttributes)
                        {
                            textAttribute.TextInfo.BackgroundColor =
                                ColorHelper.ColorToHex(FontBackgroundColor.Color);
                        }
                    }

                    textPreview?.setSource(TextInfo.Content);
                    break;
                case nameof(HorizontalAliment) when TextInfo?.Content.Paragraphs != null:
                    if (!_isResetPropertity)
                    {
                        foreach (var paragraph in TextInfo.Content.Paragraphs)
                        {
                            paragraph.HorizontalAlignment = HorizontalAliment;
                        }
                    }

                    textPreview?.setSource(TextInfo.Content);
                    break;
                case nameof(VerticalAliment) when TextInfo?.Content.Paragraphs != null:
                    if (!_isResetPropertity)
                    {
                        foreach (var paragraph in TextInfo.Content.Paragraphs)
                        {
                            paragraph.VerticalAlignment = VerticalAliment;
                        }
                    }

                    textPreview?.setSource(TextInfo.Content);
                    break;

                case nameof(LineSpacing) when TextInfo?.Content.Paragraphs != null:
                    if (!_isResetPropertity)
                    {
                        foreach (var paragraph in TextInfo.Content.Paragraphs)
                        {
                            paragraph.LineSpacing = (float)LineSpacing;
                        }
                    }

                    textPreview?.setSource(TextInfo.Content);
                    break;
                case nameof(LetterSpacing) when TextInfo?.Content.Paragraphs != null:
                    if (!_isResetPropertity)
                    {
                        foreach (var paragraph in TextInfo.Content.Paragraphs)
                        {
                            paragraph.LetterSpacing = LetterSpacing;
                        }
                    }

                    textPreview?.setSource(TextInfo.Content);
                    break;
                case nameof(OffsetByTop) when TextInfo?.Content?.DisplayStyle?.TextOffset != null:
                    if (!_isResetPropertity)
                    {
                        TextInfo.Content.DisplayStyle.TextOffset.YOffset = OffsetByTop;
                    }

                    textPreview?.setVerticalOffset(OffsetByTop);
                    break;

                case nameof(PlayerType) when TextInfo?.Content?.DisplayStyle != null:
                    // A PlayerType that does not parse ends the switch and still saves.
                    if (!Enum.TryParse(PlayerType, out SwitchingType playType))
                    {
                        break;
                    }

                    var originalPlayType = TextInfo.Content.DisplayStyle.Type;
                    if (!_isResetPropertity)
                    {
                        // When leaving STATIC, the widget's current Duration is recorded under
                        // this DisplayStyle before the type changes. When returning, it is put
                        // back. For example, a STATIC widget with Duration 15000 switched to
                        // SCROLL and then back to STATIC regains 15000, and the preview is given
                        // 15000.
                        if (originalPlayType == SwitchingType.STATIC && playType != SwitchingType.STATIC)
                        {
                            SaveStaticPlayDuration(SelectWidget, TextInfo.Content.DisplayStyle);
                        }

                        TextInfo.Content.DisplayStyle.Type = playType;

                        if (playType == SwitchingType.STATIC && originalPlayType != SwitchingType.STATIC)
                        {
                            // The flag stops WidgetDataOnPropertyChanged from recording the
                            // restored duration again. The finally block clears it even if the
                            // restore throws.
                            _isRestoringStaticPlayDuration = true;
                            try
                            {
                                RestoreStaticPlayDuration(SelectWidget, TextInfo.Content.DisplayStyle,
                                    duration => { textPreview?.SetWidgetDuration(duration); });
                            }
                            finally
                            {
                                _isRestoringStaticPlayDuration = false;
                            }
                        }
                    }


                    // STATIC sends only the display type. SCROLL also sends speed, direction and
                    // head-to-tail, with level 3 and LEFT as fallbacks. PAGE_SWITCH sends dwell
                    // time, falling back to 1000, animation type and animation time.
                    textPreview?.setDisplayType(playType);
                    if (playType != SwitchingType.PAGE_SWITCH)
                    {
                        if (playType == SwitchingType.SCROLL)
                        {
                            textPreview?.setScrollSpeed(ScrollEffect?.SpeedByPixelEnable ?? false,
                                ScrollEffect?.Speed ?? DefaultScrollSpeedLevel);
                            textPreview?.setScrollDirection(ScrollEffect?.MoveType ?? MoveType.LEFT);
                            textPreview?.setScrollIsEndToEnd(ScrollEffect?.IsHeadTail ?? false);
                        }
                    }
                    else
                    {
                        textPreview?.setPageSwitchTime(
                            TextInfo?.Content?.DisplayStyle?.PageSwitchAttributes?.RemainDuration ?? 1000);
                        textPreview?.setPageSwitchAnimationType(TextInfo?.Content?.DisplayStyle
                            ?.PageSwitchAttributes?.InAnimation.Type ?? 0);
                        textPreview?.setPageSwitchAnimationTime(TextInfo?.Content?.DisplayStyle
                            ?.PageSwitchAttributes?.InAnimation.Duration ?? 0);
                    }

                    // 播放方式改变时，刷新播放时长输入框的可用状态
                    RaisePropertyChanged(nameof(IsDurationVisible));

                    break;

                case nameof(ScrollSpeedPixel) when TextInfo?.Content?.DisplayStyle.ScrollAttributes.Effect != null:
                    // A pixel speed is applied only while the effect is in pixel mode; in level
                    // mode the edit stays on the panel.
                    if (!(ScrollEffect?.SpeedByPixelEnable ?? false))
                    {
                        break;
                    }

                    if (!_isResetPropertity)
                    {
                        TextInfo.Content.DisplayStyle.ScrollAttributes.Effect.Speed = ScrollSpeedPixel;
                        TextInfo.Content.DisplayStyle.ScrollAttributes.Effect.SpeedByPixelEnable = true;
                    }

                    textPreview?.setScrollSpeed(true, ScrollSpeedPixel);
                    break;
                case nameof(ScrollSpeedLevel) when TextInfo?.Content?.DisplayStyle.ScrollAttributes.Effect != null:
                    // The counterpart of the pixel case: a level is applied only while pixel mode
                    // is off.
                    if (ScrollEffect?.SpeedByPixelEnable ?? false)
                    {
                        break;
                    }

                    if (!_isResetPropertity)
                    {
                        TextInfo.Content.DisplayStyle.ScrollAttributes.Effect.Speed = ScrollSpeedLevel;
                        TextInfo.Content.DisplayStyle.ScrollAttributes.Effect.SpeedByPixelEnable = false;
                    }

                    textPreview?.setScrollSpeed(false, ScrollSpeedLevel);
                    break;

                //滚动--左/右
                case nameof(SelectedScrollType) when TextInfo?.Content?.DisplayStyle.ScrollAttributes != null &&
                                                     SelectedScrollType != null:
                    if (!_isResetPropertity)
                    {
                        // Mvalue of a scroll-type entry is cast directly to MoveType, so list
                        // values must match MoveType values.
                        TextInfo.Content.DisplayStyle.ScrollAttributes.Effect.MoveType =
                            (MoveType)SelectedScrollType.Mvalue;
                    }

                    textPreview?.setScrollDirection((MoveType)SelectedScrollType.Mvalue);
                    break;
                case nameof(SelectedAnimationType) when TextInfo?.Content?.DisplayStyle.PageSwitchAttributes != null &&
                                                        SelectedAnimationType != null:
                    if (!_isResetPropertity)
                    {
                        TextInfo.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Type =
                            SelectedAnimationType.Mvalue;
                    }

                    // An Mvalue of 0 resets the effect duration to 0. Any other type with a
                    // duration below 10 gets the smaller of 1000 and a positive dwell time, for
                    // example 600 when the dwell time is 600, or 1000 when it is 0. Setting
                    // InAnimationDuration re-enters this handler, writes that duration and saves
                    // before the outer save. The preview never receives less than 10.
                    textPreview?.setPageSwitchAnimationType(SelectedAnimationType.Mvalue);
                    // 当选择"无特效"时，清空特效时长
                    if (SelectedAnimationType.Mvalue == 0)
                    {
                        InAnimationDuration = 0;
                    }
                    // 当非"无特效"时，确保特效时长至少10ms
                    else if (InAnimationDuration < 10)
                    {
                        // 设置为默认值1000ms或页驻留时长（取较小值）
                        long defaultDuration = System.Math.Min(1000, 
                            PageRemainDuration > 0 ? PageRemainDuration : 1000);
                        InAnimationDuration = defaultDuration;
                    }

                    textPreview?.setPageSwitchAnimationTime(Math.Max(InAnimationDuration, 10));
                    break;
                case nameof(InAnimationDuration) when TextInfo?.Content?.DisplayStyle.PageSwitchAttributes != null
                    :
                    //转场特效
                    if (!_isResetPropertity)
                    {
                        // The effect duration, already clamped to the dwell time by its setter, is
                        // stored on the entry animation. The current type is re-sent to the
                        // preview together with the new time.
                        TextInfo.Content.DisplayStyle.PageSwitchAttributes.InAnimation.Duration =
                            InAnimationDuration;
                    }


                    textPreview?.setPageSwitchAnimationTime(InAnimationDuration);
                    if (SelectedAnimationType != null)
                    {
                        textPreview?.setPageSwitchAnimationType(SelectedAnimationType.Mvalue);
                    }

                    break;

                case nameof(PageRemainDuration) when TextInfo?.Content?.DisplayStyle.PageSwitchAttributes != null
                    :
                    if (!_isResetPropertity)
                    {
                        // Stores the dwell time for page switching. The setter has already moved
                        // the effect cap and clamped the effect duration.
                        TextInfo.Content.DisplayStyle.PageSwitchAttributes.RemainDuration =
                            PageRemainDuration;
                    }

                    textPreview?.setPageSwitchTime(PageRemainDuration);
                    break;

                case nameof(IsTextAntialiasing) when TextInfo != null:
                    if (!_isResetPropertity)
                    {
                        TextInfo.TextAntialiasing = IsTextAntialiasing;
                    }

                    textPreview?.setTextJagged(IsTextAntialiasing);
                    break;
                // Changes to the selection itself carry no text edits, so the method returns
                // without saving.
                case nameof(SelectWidget):
                case nameof(SelectWidgetContainer):
                    return;
                case nameof(IsDurationVisible) or nameof(IsDurationEnabled):
                    return;
                case nameof(IsPageSwitchRadioVisible):
                    return;
                case nameof(IsAudioEnable):
                    // Toggling audio changes how long the JT preview runs, then falls through to
                    // the save.
                    SetJtWidgetDuration();
                    break;
            }

            SaveWidgetData();
        }

        private void SetJtWidgetDuration()
        {
            // Applies only to JT widgets. With audio enabled the preview duration is 600_000.
            // Otherwise it is the widget's own Duration, with 10_000 used only when the widget
            // reference is null.
            if (IsJt && SelectWidget != null)
            {
                var widget = PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString());
                if (IsAudioEnable)
                {
                    widget?.SetWidgetDuration(600_000);
                }
                else
                {
                    widget?.SetWidgetDuration(SelectWidget?.Duration ?? 10_000);
                }
            }
        }

        /// <summary>
        /// 获取文本预览控件
        /// </summary>
        /// <returns></returns>
        private TextWidgetPreview GetTextPreviewWidget()
        {
            // The preview is looked up by the widget's UUID string. The result is null when there
            // is no selection, no preview, or a preview of another type, and callers skip preview
            // updates by using ?. on it.
            if (SelectWidget == null) return null;
            var widgetPreview = PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString());
            TextWidgetPreview textWidgetPreview = null;
            if (widgetPreview is TextWidgetPreview textPreview)
            {
                textWidgetPreview = textPreview;
            }

            return textWidgetPreview;
        }

        /// <summary>
        /// 刷新字体高度（根据控件高度）
        /// </summary>
        /// <param name="height">控件高度 -1 表示使用控件的高度</param>
        public void UpdateFontSize(int height = -1)
        {
            // Metadata is loaded from the widget if it is not yet set. Nothing happens unless auto
            // sizing is on. A negative height means the container's layout height is used. The
            // size is the height times 0.72, truncated and capped at 512: height 64 gives 46,
            // height 1000 gives 512.
            TextInfo ??= SelectWidget?.GetMetadata<RichTextInfo>();

            if (!IsAutoFontSize)
            {
                NLogHelper.LogInfo("UpdateFontSize IsAutoFontSize false");
                return;
            }

            if (height < 0)
            {
                if (SelectWidgetContainer == null || TextInfo == null)
                {
                    NLogHelper.LogInfo(
                        $"UpdateFontSize  SelectWidgetContainer is {SelectWidgetContainer}, TextInfo is {TextInfo}");
                    return;
                }

                height = (int)SelectWidgetContainer.Layout.heightNum;
            }

            FontSize = Math.Min((int)(height * AutoFontSizeScale), MaxFontSize);
        }

        /// <summary>
        /// 静止播放时用户设置的播放时长，按组件的显示方式对象记住；切到滚动/翻页时保存，切回静止时恢复
        /// </summary>
        private static readonly ConditionalWeakTable<DisplayStyle, StrongBox<long>> StaticPlayDurations = new();

        /// <summary>
        /// 面板标题中的序号：选中组件在窗口同类组件（单行、多行分开计）中的位置，从 1 起；找不到时为 0
        /// </summary>
        private int GetWidgetIndex()
        {
            // IndexOf returns -1 for a missing widget and a null widget list is mapped to -1, so
            // both give 0; the second matching widget gives 2.
            return (GetCurrentTypeWidgets()?.ToList().IndexOf(SelectWidget) ?? -1) + 1;
        }

        /// <summary>
        /// 加载组件时，静止播放的组件记下当前播放时长
        /// </summary>
        private static void InitStaticPlayDuration(WidgetData widget, bool isStatic, DisplayStyle displayStyle)
        {
            // Recording on load means a widget that starts STATIC can be restored later without
            // its duration having been edited first.
            if (isStatic)
            {
                SaveStaticPlayDuration(widget, displayStyle);
            }
        }

        /// <summary>
        /// 记下组件的静止播放时长（大于 0 时）
        /// </summary>
        private static void SaveStaticPlayDuration(WidgetData widget, DisplayStyle displayStyle)
        {
            // Only positive durations are recorded, and a newer value replaces an older one for
            // the same DisplayStyle. The long is boxed in a StrongBox because ConditionalWeakTable
            // values must be reference types. Entries are keyed by object identity and disappear
            // once the DisplayStyle object is collected.
            if (widget == null || displayStyle == null || widget.Duration <= 0)
            {
                return;
            }
            StaticPlayDurations.AddOrUpdate(displayStyle, new StrongBox<long>(widget.Duration));
        }

        /// <summary>
        /// 切回静止播放：恢复记下的播放时长并交给 applied（刷新预览）；没有记录时不变
        /// </summary>
        private static void RestoreStaticPlayDuration(WidgetData widget, DisplayStyle displayStyle, Action<long> applied)
        {
            // Without a recorded value the widget's Duration stays as it is and the callback is
            // not called. Otherwise Duration is set first, which raises
            // WidgetDataOnPropertyChanged, and then the callback refreshes the preview.
            if (widget == null || displayStyle == null || !StaticPlayDurations.TryGetValue(displayStyle, out var duration))
            {
                return;
            }
            widget.Duration = duration.Value;
            applied?.Invoke(duration.Value);
        }
    }
}
