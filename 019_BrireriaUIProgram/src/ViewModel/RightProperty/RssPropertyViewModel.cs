/*
 * Property-panel view model for an RSS widget. OnSetWidgetData reads the selected widget's
 * Metadata into RssMediaInfoData, copies its values into bindable properties while the save
 * handlers are unhooked, and then hooks ModelPropertyChanged again. After that, each user edit is
 * written back into RssMediaInfoData and saved through SaveWidgetData. The three text-attribute
 * sub-view-models save through a shared callback that is muted while loading. Property changes on
 * the widget itself are also saved, and a language listener re-localises the scroll type list and
 * keeps the current choice.
 */
using Config;
using Config.Models;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RSS;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Microsoft.Practices.Composite.Presentation.Commands;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel.RightProperty;

public class RssPropertyViewModel : WidgetPropertyBaseViewModel
{
    /// <summary>
    /// Language last applied to the lists; AttachLanguageListener compares it with the current
    /// language to catch a switch that happened while detached.
    /// </summary>
    private LanguageType? _attachedLanguage;
    public RssPropertyViewModel()
    {
        // All three text sub-view-models call TextFontPropertyChangedAction, so a font edit in
        // title, publish time or body saves the widget.
        _titleFontDataContext = new TextAttributesBaseViewModel{  PropertyChangedAction= TextFontPropertyChangedAction };
        _pubTimeDataContext = new TextAttributesBaseViewModel { PropertyChangedAction = TextFontPropertyChangedAction };
        _bodyDataContext = new TextAttributesBaseViewModel { PropertyChangedAction = TextFontPropertyChangedAction };

        // Both commands can always execute, because their predicate returns true.
        DisplayTypeChange = new DelegateCommand<object>(OnDisplayChanged, arg => true);
        AnimationSearchCommand = new DelegateCommand<object>(OnAnimationSearchCommand, arg => true);

        _animationTypeList = new ObservableCollection<MemberValue>(new MemberValue().GetAnimationTypeList());
        ScrollTypeList = MemberValue.GetRSSScrollType();
        IsPageSwitch = true;
        _attachedLanguage = CommonAppConfig.AppCurrentLanguage;
    }

    /// <summary>
    /// 绑定多语言监听
    /// </summary>
    public void AttachLanguageListener()
    {
        // Removing before adding keeps a single subscription even when Attach is called
        // repeatedly.
        CommonAppConfig.AppLanguageChanged -= LangChanged;
        CommonAppConfig.AppLanguageChanged += LangChanged;

        var currentLang = CommonAppConfig.AppCurrentLanguage;
        // Replays LangChanged for a language change missed while detached.
        if (_attachedLanguage.HasValue && _attachedLanguage.Value != currentLang)
        {
            LangChanged(this, currentLang);
        }

        _attachedLanguage = currentLang;
    }

    /// <summary>
    /// 释放多语言监听
    /// </summary>
    public void DetachLanguageListener()
    {
        CommonAppConfig.AppLanguageChanged -= LangChanged;
    }

    private void LangChanged(object sender, LanguageType e)
    {
        // Unhooked so that reselecting the scroll type below does not write MoveType or save; the
        // finally block hooks it again even if an exception is thrown.
        PropertyChanged -= ModelPropertyChanged;
        try
        {
            NLogHelper.LogDebug($"RssPropertyViewModel LangChanged {e}");
            // Svalue is parsed as a MoveType name elsewhere, so it is captured before the labels
            // are refreshed and used to find the same entry again afterwards.
            var selectedScrollSvalue = SelectedScrollType?.Svalue;
            MemberValue.UpdateMember(ScrollTypeList.ToList());
            RaisePropertyChanged(nameof(ScrollTypeList));

            var match = ScrollTypeList.FirstOrDefault(x => x.Svalue == selectedScrollSvalue);
            if (match == null)
            {
                NLogHelper.LogWarn("RssPropertyViewModel LangChanged: scroll type missing, svalue=" + selectedScrollSvalue);
                // Fallback: keep the current object if the list still contains it.
                if (SelectedScrollType != null && ScrollTypeList.Contains(SelectedScrollType))
                {
                    match = SelectedScrollType;
                }
            }

            if (match != null)
            {
                // Setting null and then the match raises a change notification even when match is
                // the same instance, so the bound selector shows the re-localised item.
                SelectedScrollType = null;
                SelectedScrollType = match;
            }

            _attachedLanguage = e;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("多语言异常", ex);
        }
        finally
        {
            PropertyChanged += ModelPropertyChanged;
        }
    }

    protected override void OnSetWidgetData(WidgetData value)
    {
        if (value == null)
            return;
        // Unhook first so that a repeated call for the same widget does not subscribe twice.
        value.PropertyChanged -= WidgetModel_PropertyChanged;
        PropertyChanged -= ModelPropertyChanged;
        // While this flag is true, TextFontPropertyChangedAction skips saving, because
        // InitViewData assigns each TextPropertyInfo.
        IsLoadingTextPropertyInfo = true;
        // Display name built from a resource format string with the widget's ZOrder as argument.
        WidgetOrderName = string.Format(ResourceDictionaryManager.GetResource("Program_RSS"), value.ZOrder);

        InitViewData();
        value.PropertyChanged += WidgetModel_PropertyChanged;

        PropertyChanged += ModelPropertyChanged;
        IsLoadingTextPropertyInfo = false;
    }

    private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (SelectWidget == null) return;
            switch (e.PropertyName)
            {
                case nameof(UpdatePeriod):
                    // UpdatePeriod is in minutes and the model stores milliseconds: 10 becomes
                    // 600000.
                    RssMediaInfoData.UpdatePeriod = (int)UpdatePeriod * 60 * 1000;
                    break;
                case nameof(TitleEnable):
                    RssMediaInfoData.TitleEnable = TitleEnable;
                    break;
                case nameof(PubTimeEnable):
                    RssMediaInfoData.PubTimeEnable = PubTimeEnable;
                    break;
                case nameof(IsPageSwitch):
                    // Only the flag that turns on writes the type. The partner flag turning off
                    // returns here without saving.
                    if (!IsPageSwitch)
                        return;
                    RssMediaInfoData.DisplayStyle.Type = SwitchingType.Switch;
                    break;
                case nameof(RemainDuration):
                    RssMediaInfoData.DisplayStyle.PageSwitchAttributes.RemainDuration = RemainDuration;
                    break;
                case nameof(InAnimationDuration):
                    RssMediaInfoData.DisplayStyle.PageSwitchAttributes.InAnimation.Duration = InAnimationDuration;
                    break;
                case nameof(SelectedAnimationType):
                    // No selected animation writes type 0.
                    RssMediaInfoData.DisplayStyle.PageSwitchAttributes.InAnimation.Type = SelectedAnimationType?.Mvalue??0;
                    break;
                case nameof(IsScroll):
                    if (!IsScroll)
                        return;
                    RssMediaInfoData.DisplayStyle.Type = SwitchingType.Scroll;
                    // On the first switch to scroll with nothing selected, the first list entry is
                    // used, or CONTINUOUS if the list is empty. Assigning SelectedScrollType here
                    // re-enters this handler through its own case before the lines below run.
                    if (SelectedScrollType == null)
                    {
                        SelectedScrollType = ScrollTypeList.FirstOrDefault();
                        RssMediaInfoData.DisplayStyle.ScrollAttributes.Effect.MoveType = (MoveType)Enum.Parse(typeof(MoveType),SelectedScrollType?.Svalue ?? MoveType.CONTINUOUS.ToString());
                        RssMediaInfoData.DisplayStyle.ScrollAttributes.Effect.SpeedByPixelEnable = false;
                    }
                    break;
                case nameof(SelectedScrollType):
                    // Enum.Parse throws on an Svalue that is not a MoveType name; the catch below
                    // logs it, and SaveWidgetData is then skipped.
                    RssMediaInfoData.DisplayStyle.ScrollAttributes.Effect.MoveType = (MoveType)Enum.Parse(typeof(MoveType), SelectedScrollType?.Svalue ?? MoveType.CONTINUOUS.ToString());
                    break;
                case nameof(SpeedStep):
                    RssMediaInfoData.DisplayStyle.ScrollAttributes.Effect.Speed = SpeedStep;
                    break;
                // Selection and duration-visibility notifications return without saving.
                case nameof(SelectWidget):
                case nameof(SelectWidgetContainer):
                case nameof(IsDurationVisible):
                case nameof(IsDurationEnabled):
                    return;
            }
            // Every other property, including names not listed above, reaches this save.
            SaveWidgetData();
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("Rss ModelPropertyChanged", ex);
        }

    }

    private void InitViewData()
    {
        // Nothing loads without a widget and its Metadata, and the bound values keep their
        // previous contents.
        if (SelectWidget == null || SelectWidget.Metadata == null)
            return;
        initRssMediaInfo();
        // Milliseconds back to minutes with integer division: 90000 gives 1. Anything under 60000
        // gives 0 and is raised to 1.
        var value = RssMediaInfoData.UpdatePeriod / 60 / 1000;
        UpdatePeriod = value > 0 ? value : 1;
        UpdateTextInfo();
        initAnimation();
    }

    private void initRssMediaInfo()
    {
        // Metadata already holding an RssMediaInfo is used as is, so edits go straight into the
        // widget's object.
        if (SelectWidget.Metadata is RssMediaInfo rssMediaInfo)
        {
            RssMediaInfoData = rssMediaInfo;
        }
        else
        {
            // Otherwise Metadata's ToString text is parsed as JSON, or a default RssMediaInfo is
            // used when parsing yields null. The result is stored back, so later loads take the
            // branch above.
            var iRssMediaInfo = iJsonConvert.DeserializeObject<RssMediaInfo>(SelectWidget.Metadata.ToString());
            if (iRssMediaInfo != null)
                RssMediaInfoData = iRssMediaInfo;
            else
                RssMediaInfoData = new RssMediaInfo();
            //初始化好之后同步到Medata中保存。
            SelectWidget.Metadata = RssMediaInfoData;
        }
    }

    private void initAnimation()
    {
        // Any display type other than Switch shows the scroll options.
        IsPageSwitch = RssMediaInfoData.DisplayStyle.Type == SwitchingType.Switch;
        IsScroll = !IsPageSwitch;
        foreach (var item in AnimationTypeList)
        {
            // Compares the list's Mvalue with the stored type as an int; with duplicates, the last
            // match wins.
            if (item.Mvalue == Convert.ToInt32(RssMediaInfoData.DisplayStyle.PageSwitchAttributes.InAnimation.Type))
            {
                SelectedAnimationType = item;
                AnimationName = item.Member;
            }
        }

        // Falls back to the entry with Mvalue 0 only when no animation is selected.
        SelectedAnimationType ??= AnimationTypeList.FirstOrDefault(x => x.Mvalue == 0);

        InAnimationDuration = RssMediaInfoData.DisplayStyle.PageSwitchAttributes.InAnimation.Duration;
        var remainDuration = RssMediaInfoData.DisplayStyle.PageSwitchAttributes.RemainDuration;
        // A stored duration of 0 or less is shown as 1.
        RemainDuration = remainDuration > 0 ? remainDuration : 1;
        // Set explicitly because the RemainDuration setter updates MaxAnimation only when the
        // value changes.
        MaxAnimation = RemainDuration;

        // Matches the stored MoveType by its name, otherwise takes the first entry, or null if the
        // list is empty.
        SelectedScrollType = ScrollTypeList.FirstOrDefault(x => x.Svalue == RssMediaInfoData.DisplayStyle.ScrollAttributes.Effect.MoveType.ToString()) ?? ScrollTypeList.FirstOrDefault();
        SpeedStep = RssMediaInfoData.DisplayStyle.ScrollAttributes.Effect.Speed;
    }

    /// <summary>
    /// 控件数据
    /// </summary>
    private RssMediaInfo _rssMediaInfo;

    public RssMediaInfo RssMediaInfoData
    {
        get => _rssMediaInfo;
        set => SetProperty( ref _rssMediaInfo, value, true);
    }

    private bool IsLoadingTextPropertyInfo { get; set; }

    /// <summary>
    /// A fresh GUID string per instance, so each panel instance has a distinct value.
    /// </summary>
    public string GroupName1 { get; set; } = Guid.NewGuid().ToString();

    public ICommand DisplayTypeChange { get; set; }

    /// <summary>
    /// 更新周期
    /// </summary>
    private long _updatePeriod = 600000;

    public long UpdatePeriod
    {
        get => _updatePeriod;
        set => SetProperty(ref _updatePeriod, value, true);
    }

    /// <summary>
    /// The sub-view-models are given the model's attribute objects themselves, not copies made
    /// here.
    /// </summary>
    private void UpdateTextInfo()
    {
        TitleEnable = RssMediaInfoData.TitleEnable;
        TitleFontDataContext.TextPropertyInfo = RssMediaInfoData.TextAttributes.Title;

        PubTimeEnable = RssMediaInfoData.PubTimeEnable;
        PubTimeDataContext.TextPropertyInfo = RssMediaInfoData.TextAttributes.PubTime;

        // Body text is turned on and body image off on every load. This changes the model without
        // saving it.
        RssMediaInfoData.BodyEnable = true;
        RssMediaInfoData.BodyImageEnable = false;
        BodyDataContext.TextPropertyInfo = RssMediaInfoData.TextAttributes.Body;
        
    }
    /// <summary>
    /// Shared save callback for the three text sub-view-models. It does nothing while loading or
    /// when no widget is selected.
    /// </summary>
    private void TextFontPropertyChangedAction()
    {
        if (IsLoadingTextPropertyInfo)
            return;
        if (SelectWidget == null) return;
        SaveWidgetData();
    }
    /// <summary>
    /// 标题
    /// </summary>
    private bool _titleEnable;
    public bool TitleEnable
    {
        get => _titleEnable;
        set => SetProperty(ref _titleEnable, value, true);
    }
    /// <summary>
    /// 标题属性
    /// </summary>
    private TextAttributesBaseViewModel _titleFontDataContext;
    public TextAttributesBaseViewModel TitleFontDataContext
    {
        get => _titleFontDataContext;
        set => SetProperty(ref _titleFontDataContext, value, true);
    }
    /// <summary>
    /// 发布时间
    /// </summary>
    private bool _pubTimeEnable;
    public bool PubTimeEnable
    {
        get => _pubTimeEnable;
        set => SetProperty(ref _pubTimeEnable, value, true);
    }
    /// <summary>
    /// 发布时间属性
    /// </summary>
    private TextAttributesBaseViewModel _pubTimeDataContext;
    public TextAttributesBaseViewModel PubTimeDataContext
    {
        get => _pubTimeDataContext;
        set => SetProperty(ref _pubTimeDataContext, value, true);
    }

    /// <summary>
    /// 信息属性
    /// </summary>
    private TextAttributesBaseViewModel _bodyDataContext;
    public TextAttributesBaseViewModel BodyDataContext
    {
        get => _bodyDataContext;
        set => SetProperty(ref _bodyDataContext, value, true);
    }

    #region 画面切换
   
    /// <summary>
    ///页切换
    /// </summary>
    private bool _isPageSwitch = true;

    public bool IsPageSwitch
    {
        get => _isPageSwitch;
        set => SetProperty(ref _isPageSwitch, value, true);
    }
    /// <summary>
    /// 滚动
    /// </summary>
    private bool _isScroll;

    public bool IsScroll
    {
        get => _isScroll;
        set => SetProperty(ref _isScroll, value, true);
    }

    /// <summary>
    /// Only the parameter "Page_Scroll" selects scroll; any other value, null included, selects
    /// page switch. The flag that turns on is set first, so ModelPropertyChanged writes the type
    /// before the other flag's false change returns early.
    /// </summary>
    private void OnDisplayChanged(object obj)
    {
        if (object.Equals(obj, "Page_Scroll"))
        {
            IsScroll = true;
            IsPageSwitch = false;
        }
        else
        {
            IsPageSwitch = true;
            IsScroll = false;
        }
    }


    /// <summary>
    /// 停留时长
    /// </summary>
    /// <value>The remain duration.</value>
    private int _remainDuration;

    public int RemainDuration
    {
        get => _remainDuration;
        set
        {
            // MaxAnimation follows RemainDuration only when the value actually changes; for
            // example, 5 sets MaxAnimation to 5.
            if (SetProperty(ref _remainDuration, value, true))
            {
                MaxAnimation = value;
            }
        }
    }
    /// <summary>
    /// 进入动画显示时长最大值
    /// </summary>
    private long _maxAnimation;

    public long MaxAnimation
    {
        get => _maxAnimation;
        set => SetProperty(ref _maxAnimation, value, true);
    }

    /// <summary>
    /// 进入动画名称
    /// </summary>
    /// <value>The name of the animation.</value>
    private string _AnimationName;

    public string AnimationName
    {
        get => _AnimationName;
        set => SetProperty(ref _AnimationName, value, true);
    }


    /// <summary>
    /// 进入动画类型
    /// </summary>
    /// <value>The type of the selected animation.</value>
    private MemberValue _selectedAnimationType;

    public MemberValue SelectedAnimationType
    {
        get => _selectedAnimationType;
        set
        {
            SetProperty(ref _selectedAnimationType, value, true);
            // The entry with resource key "AnimationType1" disables the maximum-duration control;
            // every other entry, and null, enables it.
            if (value is { ResourceKey: "AnimationType1" })
            {
                IsMaxAnimationEnabled = false;
            }
            else IsMaxAnimationEnabled = true;
        }
    }

    private bool _isMaxAnimationEnabled;

    public bool IsMaxAnimationEnabled
    {
        get => _isMaxAnimationEnabled;
        set => SetProperty(ref _isMaxAnimationEnabled, value, true);
    }

    private ObservableCollection<MemberValue> _animationTypeList;

    public ObservableCollection<MemberValue> AnimationTypeList
    {
        get => _animationTypeList;
        set => SetProperty(ref _animationTypeList, value, true);
    }

    public ICommand AnimationSearchCommand { get; set; }

    /// <summary>
    /// Arguments that are not a MemberValue are ignored.
    /// </summary>
    public void OnAnimationSearchCommand(object obj)
    {
        if (obj is MemberValue param)
        {
            AnimationName = param.Member;
            SelectedAnimationType = param;
        }
    }

    /// <summary>
    /// 进入动画时长
    /// </summary>
    /// <value>The animation duration.</value>
    private long _inAnimationDuration;

    public long InAnimationDuration
    {
        get => _inAnimationDuration;
        set => SetProperty(ref _inAnimationDuration, value, true);
    }

    private ObservableCollection<MemberValue> _scrollTypeList;

    public ObservableCollection<MemberValue> ScrollTypeList
    {
        get => _scrollTypeList;
        set => SetProperty(ref _scrollTypeList, value, true);
    }

    private MemberValue _selectedScrollType;

    public MemberValue SelectedScrollType
    {
        get => _selectedScrollType;
        set => SetProperty(ref _selectedScrollType, value, true);
    }

    private int _speedStep = 3;

    public int SpeedStep
    {
        get => _speedStep;
        set => SetProperty(ref _speedStep, value, true);
    }

    #endregion


    /// <summary>
    /// Every widget property change is saved. "Duration" is also pushed to the live preview, and
    /// "DataSource" triggers ProgramCheckAction after the save.
    /// </summary>
    private void WidgetModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // With no widget selected, nothing is pushed to the preview and nothing is saved.
        if (SelectWidget == null) return;
        RssWidgetPreview rssWidgetPreview = null;
        if (SelectWidget != null)
        {
            // The live preview is looked up by the widget's Uuid string; it stays null if that
            // preview is not an RssWidgetPreview.
            if (PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is RssWidgetPreview widgetPreview) rssWidgetPreview = widgetPreview;
        }

        var isCheck = false;
        switch (e.PropertyName)
        {
            case "Duration":
                // Duration still reaches SaveWidgetData below when no RSS preview exists.
                if (rssWidgetPreview == null) break;
                rssWidgetPreview.SetWidgetDuration(SelectWidget.Duration);
                break;
            case "DataSource":
                isCheck = true;
                break;
        }

        // Saves for every widget property name. ProgramCheckAction runs after the save, and only
        // for DataSource.
        SaveWidgetData();
        if (isCheck) ProgramCheckAction?.Invoke();
    }
}
