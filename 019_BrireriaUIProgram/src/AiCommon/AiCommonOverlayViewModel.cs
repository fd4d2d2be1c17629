/*
 * Drives an AI progress overlay. A mode shows or hides it, four step chips track progress through
 * Pending, Active and Done states, an elapsed clock runs, and a subtitle is revealed token by
 * token and then followed by cycling dots. Setting Mode starts or stops the elapsed timer and
 * either refreshes chip icons or completes the subtitle at once. Callers seed chip labels and
 * icons for the Beautify or Resize flow, then advance with ApplyStepIndex or ApplyUiStepIndex, and
 * neither moves an established highlight backwards. All timers are DispatcherTimers released by
 * Dispose, and AiOverlaySubtitleTokenizer supplies the splitting, joining and dot-count rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Program.Interfaces;

namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 经典三阶段遮罩 ViewModel。</summary>
public sealed class AiCommonOverlayViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Callers report local steps 0..4, which MapLocalToUiStep folds onto UI chips 0..3, so these
    /// two limits mean different things though both are 4.
    /// </summary>
    private const int MaxLocalStepIndex = 4;
    private const int UiStepCount = 4;
    /// <summary>
    /// The elapsed text refreshes once per second, matching its mm:ss resolution.
    /// </summary>
    private const int ElapsedTickMs = 1000;

    /// <summary>
    /// Icon order per chip for the Beautify flow; the Resize order swaps the second and third
    /// icons.
    /// </summary>
    private static readonly string[] BeautifyStepIconKeys =
    [
        "AiBeautify_Icon_Bulb",
        "AiBeautify_Icon_Picture",
        "AiBeautify_Icon_Document",
        "AiBeautify_Icon_Wand"
    ];

    private static readonly string[] ResizeStepIconKeys =
    [
        "AiBeautify_Icon_Bulb",
        "AiBeautify_Icon_Document",
        "AiBeautify_Icon_Picture",
        "AiBeautify_Icon_Wand"
    ];

    private AiOverlayMode _mode;
    private string _title = string.Empty;
    private string _subtitleStream = string.Empty;
    private string _elapsedText = string.Empty;
    private double _downloadPercent;
    private string _downloadTitle = string.Empty;
    private string _cancelText = string.Empty;
    private double _stepChipWidth = 240;
    private double _stepChipHeight = 28;
    private double _stepChipCornerRadius = 14;
    private double _stepIconSize = 16;
    private double _stepIconGap = 6;
    private double _stepFontSize = 12;
    private double _stepStatusSize = 14;
    private ICommand? _cancelCommand;
    private ICommand? _retryPrimaryCommand;
    private ICommand? _retrySecondaryCommand;
    /// <summary>
    /// Start time the elapsed text counts from, meaningful only while _hasElapsedAnchor is true;
    /// Hidden mode keeps it and other non-running modes clear it.
    /// </summary>
    private DateTime _elapsedAnchorUtc;
    private bool _hasElapsedAnchor;
    private DispatcherTimer? _elapsedTimer;
    private bool _elapsedClockActive;

    /// <summary>
    /// Typewriter state: the last requested text, that text without trailing dots, its tokens, how
    /// many tokens are shown, whether tokens are text elements or words, and the dot animation
    /// tick.
    /// </summary>
    private string _subtitleTarget = string.Empty;
    private string _subtitleBase = string.Empty;
    private IReadOnlyList<string> _subtitleTokens = Array.Empty<string>();
    private int _subtitleVisibleCount;
    private bool _subtitleCharByChar;
    private int _subtitleDotsTick;

    private DispatcherTimer? _subtitleTypewriterTimer;
    private DispatcherTimer? _subtitleDotsTimer;

    public AiOverlayFailedBlock Failed { get; } = new();

    /// <summary>
    /// Exactly four chips exist from construction on, and every step method indexes them 0..3
    /// directly.
    /// </summary>
    public AiCommonOverlayViewModel()
    {
        Steps =
        [
            CreateStep(0),
            CreateStep(1),
            CreateStep(2),
            CreateStep(3)
        ];
    }

    public bool IsVisible => Mode != AiOverlayMode.Hidden;

    public AiOverlayMode Mode
    {
        get => _mode;
        set
        {
            // An unchanged mode returns here, so setting the same mode again neither restarts the
            // clock nor cuts the subtitle short.
            if (!SetProperty(ref _mode, value))
                return;

            RaisePropertyChanged(nameof(IsVisible));
            SyncElapsedClockForMode(value);
            // Any mode other than Running completes the subtitle instantly instead of letting the
            // animation continue.
            if (value == AiOverlayMode.Running)
                RefreshStepIcons();
            else
                FinishSubtitleTypewriter();
        }
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string SubtitleStream
    {
        get => _subtitleStream;
        // The setter never stores the value directly. It starts the typewriter, and the getter
        // returns whatever part has been revealed so far, so a binding sees the text grow over
        // time.
        set => BeginSubtitleTypewriter(value ?? string.Empty);
    }

    public string ElapsedText
    {
        get => _elapsedText;
        set => SetProperty(ref _elapsedText, value);
    }

    public double StepChipWidth
    {
        get => _stepChipWidth;
        private set => SetProperty(ref _stepChipWidth, value);
    }

    public double StepChipHeight
    {
        get => _stepChipHeight;
        private set => SetProperty(ref _stepChipHeight, value);
    }

    public double StepChipCornerRadius
    {
        get => _stepChipCornerRadius;
        private set
        {
            if (SetProperty(ref _stepChipCornerRadius, value))
                RaisePropertyChanged(nameof(StepChipCornerRadiusValue));
        }
    }

    /// <summary>
    /// Derived from the corner radius; its change notice is raised by the StepChipCornerRadius
    /// setter.
    /// </summary>
    public CornerRadius StepChipCornerRadiusValue => new(_stepChipCornerRadius);

    public double StepIconSize
    {
        get => _stepIconSize;
        private set => SetProperty(ref _stepIconSize, value);
    }

    public double StepIconGap
    {
        get => _stepIconGap;
        private set
        {
            if (SetProperty(ref _stepIconGap, value))
                RaisePropertyChanged(nameof(StepIconMargin));
        }
    }

    public Thickness StepIconMargin => new(0, 0, _stepIconGap, 0);

    public double StepFontSize
    {
        get => _stepFontSize;
        private set => SetProperty(ref _stepFontSize, value);
    }

    public double StepStatusSize
    {
        get => _stepStatusSize;
        private set => SetProperty(ref _stepStatusSize, value);
    }

    /// <summary>
    /// Each setter raises a change notice only when its value differs, and the radius and gap
    /// setters also raise their derived CornerRadius and Thickness properties.
    /// </summary>
    public void ApplyStepChipLayout(
        double width,
        double height,
        double cornerRadius,
        double iconSize,
        double iconGap,
        double fontSize,
        double statusSize)
    {
        StepChipWidth = width;
        StepChipHeight = height;
        StepChipCornerRadius = cornerRadius;
        StepIconSize = iconSize;
        StepIconGap = iconGap;
        StepFontSize = fontSize;
        StepStatusSize = statusSize;
    }

    public ObservableCollection<AiOverlayStepItem> Steps { get; }

    public double DownloadPercent
    {
        get => _downloadPercent;
        set => SetProperty(ref _downloadPercent, value);
    }

    public string DownloadTitle
    {
        get => _downloadTitle;
        set => SetProperty(ref _downloadTitle, value);
    }

    /// <summary>加载层结果提示文案，首次读取时从资源加载。</summary>
    private string? _loadingResultText;
    public string LoadingResultText
    {
        // The ??= reloads from resources whenever the field is null, so assigning null later makes
        // the next read fall back to the resource text again.
        get => _loadingResultText ??= TryGetLoadingResultText();
        set => SetProperty(ref _loadingResultText, value);
    }

    /// <summary>
    /// Any exception from the lookup, or a missing resource, yields an empty string, so reading the
    /// property cannot throw here.
    /// </summary>
    private static string TryGetLoadingResultText()
    {
        try
        {
            return ResourceDictionaryManager.GetResource("AiBeautify_Overlay_LoadingResult") ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public string CancelText
    {
        get => _cancelText;
        set => SetProperty(ref _cancelText, value);
    }

    /// <summary>语言包热切换：刷新遮罩内当前状态文案、阶段 chip、倒计时后缀。</summary>
    public void RefreshLocalTextsForLanguage(
        AiOverlayOwner owner,
        Func<string, string?>? resolve = null)
    {
        // When resolve is null, keys are looked up in the resource dictionary.
        var load = resolve ?? (key => ResourceDictionaryManager.GetResource(key));
        switch (owner)
        {
            case AiOverlayOwner.Beautify:
                EnsureBeautifyStepsSeeded(
                    load("AiBeautify_Overlay_Step0"),
                    load("AiBeautify_Overlay_Step1"),
                    load("AiBeautify_Overlay_Step2"),
                    load("AiBeautify_Overlay_Step3"),
                    load("AiBeautify_Overlay_Step4"));
                // The title becomes the label of the currently highlighted chip, so switching
                // language mid-run keeps the title on the same step.
                Title = Steps[GetCurrentUiStepIndex()].Label;
                DownloadTitle = load("AiBeautify_Overlay_Downloading");
                CancelText = load("AiCommon_Overlay_Cancel");
                break;
            case AiOverlayOwner.Resize:
                EnsureResizeStepsSeeded(
                    load("AiResize_Step_1"),
                    load("AiResize_Step_2"),
                    load("AiResize_Step_3"),
                    load("AiResize_Step_4"));
                // Resize titles the overlay with the first chip regardless of progress.
                Title = Steps[0].Label;
                DownloadTitle = load("AiResize_Overlay_Downloading");
                CancelText = load("AiResize_Cancel");
                break;
            default:
                // An unknown owner leaves every text untouched, including the elapsed text.
                return;
        }

        // The elapsed suffix comes from a resource format, so it is rebuilt here only while the
        // clock runs; a stopped clock keeps its old text.
        if (_elapsedClockActive)
            RefreshElapsedText();
    }

    public ICommand? CancelCommand
    {
        get => _cancelCommand;
        set => SetProperty(ref _cancelCommand, value);
    }

    public ICommand? RetryPrimaryCommand
    {
        get => _retryPrimaryCommand;
        set => SetProperty(ref _retryPrimaryCommand, value);
    }

    public ICommand? RetrySecondaryCommand
    {
        get => _retrySecondaryCommand;
        set => SetProperty(ref _retrySecondaryCommand, value);
    }

    public void EnsureBeautifyStepsSeeded(
        string step0,
        string step1,
        string step2,
        string step3,
        string step4)
    {
        // Five texts feed four chips: step1 is used only as a fallback when step0 is blank, and
        // step2..step4 fill chips 1..3. Example: step0 "" and step1 "Prepare" give chip 0 the
        // label "Prepare".
        Steps[0].Label = string.IsNullOrWhiteSpace(step0) ? step1 : step0;
        Steps[1].Label = step2;
        Steps[2].Label = step3;
        Steps[3].Label = step4;
        ApplyStepIconKeys(BeautifyStepIconKeys);
        RefreshStepIcons();
    }

    public void EnsureResizeStepsSeeded(
        string step1,
        string step2,
        string step3,
        string step4)
    {
        Steps[0].Label = step1;
        Steps[1].Label = step2;
        Steps[2].Label = step3;
        Steps[3].Label = step4;
        ApplyStepIconKeys(ResizeStepIconKeys);
        RefreshStepIcons();
    }

    public void RefreshStepIcons()
    {
        foreach (var step in Steps)
        {
            step.RefreshIcon();
        }
    }

    /// <summary>
    /// Copies up to the shorter of the two lengths, so a shorter key array leaves later chips with
    /// their current icon.
    /// </summary>
    private void ApplyStepIconKeys(string[] keys)
    {
        for (var i = 0; i < Steps.Count && i < keys.Length; i++)
        {
            Steps[i].IconResourceKey = keys[i];
        }
    }

    /// <summary>
    /// Local step 0 maps to UI chip 0, but the no-regression rule still applies, so a later chip
    /// that is already active stays active.
    /// </summary>
    public void EnterSubmittingStep(string title, string submittingSubtitle)
    {
        Title = title;
        SubtitleStream = submittingSubtitle;
        ApplyStepIndex(0);
    }

    /// <summary>按 UI 四步索引直接设置 chip 高亮（0..3）。小于当前进度视为回归，忽略。</summary>
    public int ApplyUiStepIndex(int uiStepIndex)
    {
        if (uiStepIndex < 0)
            uiStepIndex = 0;
        if (uiStepIndex >= UiStepCount)
            uiStepIndex = UiStepCount - 1;

        var currentUi = GetCurrentUiStepIndex();
        // A lower index is ignored only when the current chip is Active or Done; when all chips
        // are Pending, GetCurrentUiStepIndex returns 0 and any index applies.
        if (uiStepIndex < currentUi && Steps[currentUi].State != AiOverlayStepState.Pending)
            return currentUi;

        // Chips before the target become Done, the target becomes Active, and later ones become
        // Pending. Example: 2 gives Done, Done, Active, Pending.
        for (var ui = 0; ui < UiStepCount; ui++)
        {
            if (ui < uiStepIndex)
                Steps[ui].State = AiOverlayStepState.Done;
            else if (ui == uiStepIndex)
                Steps[ui].State = AiOverlayStepState.Active;
            else
                Steps[ui].State = AiOverlayStepState.Pending;
        }

        return uiStepIndex;
    }

    /// <summary>
    /// Returns the UI chip actually highlighted, which is the current one when the request would
    /// move backwards.
    /// </summary>
    public int ApplyStepIndex(int stepIndex)
    {
        if (stepIndex < 0)
            stepIndex = 0;
        if (stepIndex > MaxLocalStepIndex)
            stepIndex = MaxLocalStepIndex;

        // Example: local 3 maps to UI 2, so with chip 3 Active the call is skipped and 3 is
        // returned; local 0 and 1 both map to chip 0.
        var uiStep = MapLocalToUiStep(stepIndex);
        var currentUi = GetCurrentUiStepIndex();
        if (uiStep < currentUi && Steps[currentUi].State != AiOverlayStepState.Pending)
        {
            NLogHelper.LogDebug(LogModuleType.Fileload,
                $"【AiBeautify】Overlay ApplyStep skip local={stepIndex} ui={uiStep}<currentUi={currentUi}");
            return currentUi;
        }

        NLogHelper.LogDebug(LogModuleType.Fileload,
            $"【AiBeautify】Overlay ApplyStep local={stepIndex} ui={uiStep} prevUi={currentUi} mode={Mode}");

        for (var ui = 0; ui < UiStepCount; ui++)
        {
            if (ui < uiStep)
                Steps[ui].State = AiOverlayStepState.Done;
            else if (ui == uiStep)
                Steps[ui].State = AiOverlayStepState.Active;
            else
                Steps[ui].State = AiOverlayStepState.Pending;
        }

        return uiStep;
    }

    /// <summary>
    /// Only states are reset; labels, icons and the elapsed clock stay as they are.
    /// </summary>
    public void ResetStepsPending()
    {
        for (var ui = 0; ui < UiStepCount; ui++)
            Steps[ui].State = AiOverlayStepState.Pending;
    }

    /// <summary>
    /// 同上，以 countFromOpen 称呼 overwrite：true 从给定时刻起算（覆盖已有锚点），false 保留已有锚点
    /// </summary>
    public void SetElapsedAnchorUtc(DateTime startedAtUtc, bool? countFromOpen) =>
        SetElapsedAnchorUtc(startedAtUtc, countFromOpen ?? true);

    /// <summary>
    /// With overwrite false and an anchor already set, only the text is refreshed, so a later,
    /// different start time cannot move the clock.
    /// </summary>
    public void SetElapsedAnchorUtc(DateTime startedAtUtc, bool overwrite = true)
    {
        if (_hasElapsedAnchor && !overwrite)
        {
            if (_elapsedClockActive || Mode is AiOverlayMode.Running or AiOverlayMode.Downloading)
                RefreshElapsedText();
            return;
        }

        _elapsedAnchorUtc = startedAtUtc;
        _hasElapsedAnchor = true;

        // The timer starts only in Running or Downloading; in other modes the anchor is stored and
        // used once the mode switches to one of those.
        if (_elapsedClockActive || Mode is AiOverlayMode.Running or AiOverlayMode.Downloading)
        {
            if (!_elapsedClockActive)
                StartElapsedTimerCore();
            RefreshElapsedText();
        }
    }

    public void ResetElapsedClock()
    {
        StopElapsedClock(clearAnchor: true);
        ElapsedText = string.Empty;
    }

    /// <summary>
    /// Hidden stops the timer but keeps the anchor and the last text. Any other non-running mode
    /// also clears both, so the next run counts from zero unless a new anchor is set.
    /// </summary>
    private void SyncElapsedClockForMode(AiOverlayMode mode)
    {
        if (mode is AiOverlayMode.Running or AiOverlayMode.Downloading)
        {
            EnsureElapsedClockStarted();
            return;
        }

        StopElapsedClock(clearAnchor: mode != AiOverlayMode.Hidden);
        if (mode != AiOverlayMode.Hidden)
            ElapsedText = string.Empty;
    }

    private void EnsureElapsedClockStarted()
    {
        // With no caller-supplied anchor, counting starts when the mode turned running.
        if (!_hasElapsedAnchor)
        {
            _elapsedAnchorUtc = DateTime.UtcNow;
            _hasElapsedAnchor = true;
        }

        if (_elapsedClockActive)
        {
            RefreshElapsedText();
            return;
        }

        StartElapsedTimerCore();
        RefreshElapsedText();
    }

    /// <summary>
    /// Creates a fresh timer on each call; callers check _elapsedClockActive first.
    /// </summary>
    private void StartElapsedTimerCore()
    {
        _elapsedClockActive = true;
        _elapsedTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(ElapsedTickMs)
        };
        _elapsedTimer.Tick += OnElapsedTick;
        _elapsedTimer.Start();
    }

    private void StopElapsedClock(bool clearAnchor = false)
    {
        if (_elapsedTimer != null)
        {
            // Unhooking Tick before dropping the timer stops it from calling back into this
            // instance.
            _elapsedTimer.Tick -= OnElapsedTick;
            _elapsedTimer.Stop();
            _elapsedTimer = null;
        }

        _elapsedClockActive = false;
        if (clearAnchor)
            _hasElapsedAnchor = false;
    }

    private void OnElapsedTick(object? sender, EventArgs e)
    {
        RefreshElapsedText();
    }

    private void RefreshElapsedText()
    {
        // A start time in the future counts as zero elapsed.
        var elapsed = DateTime.UtcNow - _elapsedAnchorUtc;
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;

        // Minutes are not wrapped into hours: 125 s gives "02:05" and 3725 s gives "62:05", and
        // fractions of a second are truncated.
        var totalSeconds = (int)elapsed.TotalSeconds;
        var min = totalSeconds / 60;
        var sec = totalSeconds % 60;
        var timeText = string.Create(CultureInfo.InvariantCulture, $"{min:D2}:{sec:D2}");
        ElapsedText = string.Format(
            CultureInfo.InvariantCulture,
            ResourceDictionaryManager.GetResource("AiBeautify_Overlay_ElapsedFormat"),
            timeText);
    }

    private void BeginSubtitleTypewriter(string fullText)
    {
        // Setting the same text again (ordinal compare) keeps the running animation instead of
        // restarting it; this also holds after a mode change has completed the text.
        if (string.Equals(fullText, _subtitleTarget, StringComparison.Ordinal))
            return;

        StopSubtitleTypewriterTimer();
        StopSubtitleDotsTimer();
        _subtitleTarget = fullText;
        _subtitleDotsTick = 0;

        _subtitleVisibleCount = 0;
        // The reveal unit depends on the app's current language at the time the text is set.
        _subtitleCharByChar = AiOverlaySubtitleTokenizer.IsCharacterByCharacterLocale(Config.CommonAppConfig.AppCurrentLanguage);
        _subtitleBase = AiOverlaySubtitleTokenizer.StripTrailingEllipsis(fullText);
        _subtitleTokens = string.IsNullOrEmpty(_subtitleBase)
            ? Array.Empty<string>()
            : AiOverlaySubtitleTokenizer.Tokenize(_subtitleBase, _subtitleCharByChar);

        // Publishes the empty start state at once, clearing the previous subtitle before the first
        // tick.
        PublishSubtitleDisplay();

        if (string.IsNullOrEmpty(_subtitleTarget))
            return;

        // Without an application dispatcher no timer can run, so the full text with "..." is shown
        // immediately.
        if (Application.Current?.Dispatcher is null)
        {
            FinishSubtitleTypewriter();
            return;
        }

        // Text made only of dots leaves no tokens and goes straight to the dot animation.
        if (_subtitleTokens.Count == 0)
        {
            SyncSubtitleDotsAnimation();
            return;
        }

        // Example: "Reading file..." in a word-based language strips to two tokens, showing
        // "Reading" after 55 ms and "Reading file" after 110 ms, then the dots cycle.
        _subtitleTypewriterTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(AiOverlaySubtitleTokenizer.TokenIntervalMs)
        };
        _subtitleTypewriterTimer.Tick += OnSubtitleTypewriterTick;
        _subtitleTypewriterTimer.Start();
    }

    private void OnSubtitleTypewriterTick(object? sender, EventArgs e)
    {
        if (_subtitleVisibleCount >= _subtitleTokens.Count)
        {
            StopSubtitleTypewriterTimer();
            SyncSubtitleDotsAnimation();
            return;
        }

        _subtitleVisibleCount++;
        PublishSubtitleDisplay();

        // The last token stops the typewriter in the same tick and hands over to the dot
        // animation, so no idle tick follows.
        if (_subtitleVisibleCount >= _subtitleTokens.Count)
        {
            StopSubtitleTypewriterTimer();
            SyncSubtitleDotsAnimation();
        }
    }

    private void PublishSubtitleDisplay()
    {
        var visibleBase = AiOverlaySubtitleTokenizer.JoinVisible(_subtitleTokens, _subtitleVisibleCount, _subtitleCharByChar);
        // Dots appear only once every token is shown; before that the text grows with no suffix.
        var dots = _subtitleVisibleCount >= _subtitleTokens.Count && !string.IsNullOrEmpty(_subtitleTarget)
            ? AiOverlaySubtitleTokenizer.TrailingDotCountForTick(_subtitleDotsTick)
            : 0;
        var display = dots > 0 ? visibleBase + new string('.', dots) : visibleBase;
        SetProperty(ref _subtitleStream, display, true, nameof(SubtitleStream));
    }

    private void SyncSubtitleDotsAnimation()
    {
        // Each restart resets the tick, so the dots begin from none every time.
        StopSubtitleDotsTimer();
        if (string.IsNullOrEmpty(_subtitleTarget))
            return;

        if (Application.Current?.Dispatcher is null)
            return;

        _subtitleDotsTick = 0;
        PublishSubtitleDisplay();
        _subtitleDotsTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _subtitleDotsTimer.Tick += OnSubtitleDotsTick;
        _subtitleDotsTimer.Start();
    }

    private void OnSubtitleDotsTick(object? sender, EventArgs e)
    {
        _subtitleDotsTick++;
        PublishSubtitleDisplay();
    }

    private void FinishSubtitleTypewriter()
    {
        StopSubtitleTypewriterTimer();
        StopSubtitleDotsTimer();
        _subtitleVisibleCount = _subtitleTokens.Count;
        var visibleBase = AiOverlaySubtitleTokenizer.JoinVisible(_subtitleTokens, _subtitleVisibleCount, _subtitleCharByChar);
        // The completed form always ends in a literal "..." rather than the animated dot count,
        // and an empty target stays empty.
        var display = string.IsNullOrEmpty(_subtitleTarget) ? string.Empty : visibleBase + "...";
        SetProperty(ref _subtitleStream, display, true, nameof(SubtitleStream));
    }

    private void StopSubtitleTypewriterTimer()
    {
        if (_subtitleTypewriterTimer is null)
            return;
        _subtitleTypewriterTimer.Tick -= OnSubtitleTypewriterTick;
        _subtitleTypewriterTimer.Stop();
        _subtitleTypewriterTimer = null;
    }

    private void StopSubtitleDotsTimer()
    {
        if (_subtitleDotsTimer is null)
            return;
        _subtitleDotsTimer.Tick -= OnSubtitleDotsTick;
        _subtitleDotsTimer.Stop();
        _subtitleDotsTimer = null;
    }

    /// <summary>
    /// Stops all three timers and clears the elapsed anchor; the current texts and step states are
    /// left as they are.
    /// </summary>
    public void Dispose()
    {
        StopElapsedClock(clearAnchor: true);
        StopSubtitleTypewriterTimer();
        StopSubtitleDotsTimer();
    }

    /// <summary>
    /// Local 0 and 1 share chip 0; local 2, 3 and 4 map to chips 1, 2 and 3.
    /// </summary>
    private static int MapLocalToUiStep(int localStepIndex) => localStepIndex <= 1 ? 0 : localStepIndex - 1;

    /// <summary>
    /// Picks the first Active chip, else the last Done one, else 0. Example: Done, Done, Pending,
    /// Pending gives 1.
    /// </summary>
    private int GetCurrentUiStepIndex()
    {
        var lastDone = 0;
        for (var ui = 0; ui < UiStepCount; ui++)
        {
            if (Steps[ui].State == AiOverlayStepState.Active)
                return ui;
            if (Steps[ui].State == AiOverlayStepState.Done)
                lastDone = ui;
        }
        return lastDone;
    }

    /// <summary>
    /// Every chip starts with the Beautify icon for its position until a seeding method applies a
    /// flow's key set.
    /// </summary>
    private static AiOverlayStepItem CreateStep(int uiIndex) =>
        new()
        {
            Label = string.Empty,
            State = AiOverlayStepState.Pending,
            IconResourceKey = BeautifyStepIconKeys[uiIndex]
        };
}

public static class AiOverlaySubtitleTokenizer
{
    /// <summary>
    /// Milliseconds per revealed token, and the length of the trailing-dot cycle in one-second
    /// ticks.
    /// </summary>
    public const int TokenIntervalMs = 55;
    public const int TrailingDotsCycleSeconds = 4;

    /// <summary>
    /// These languages are revealed one text element at a time; all others are revealed word by
    /// word.
    /// </summary>
    public static bool IsCharacterByCharacterLocale(Config.LanguageType language) =>
        language == Config.LanguageType.Chinese ||
        language == Config.LanguageType.Japanese ||
        language == Config.LanguageType.Korean ||
        language == Config.LanguageType.KoreanNew;

    /// <summary>
    /// Removes any run of '.', '…' or '。' at the end and returns the input itself when none is
    /// found. Example: "Wait..." gives "Wait" and "..." gives an empty string.
    /// </summary>
    public static string StripTrailingEllipsis(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var end = text.Length;
        while (end > 0)
        {
            var ch = text[end - 1];
            if (ch is '.' or '…' or '。')
                end--;
            else
                break;
        }

        return end == text.Length ? text : text[..end];
    }

    public static IReadOnlyList<string> Tokenize(string text, bool characterByCharacter)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        if (characterByCharacter)
        {
            var list = new List<string>(text.Length);
            // Text elements keep surrogate pairs and combining sequences together, so no character
            // is shown half-built.
            var enumerator = StringInfo.GetTextElementEnumerator(text);
            while (enumerator.MoveNext())
                list.Add(enumerator.GetTextElement());
            return list;
        }

        // Splitting on whitespace runs and dropping empty pieces from leading or trailing space
        // means JoinVisible rebuilds the text with single spaces, so line breaks and repeated
        // spaces are not kept.
        return Regex.Split(text, @"\s+").Where(word => word.Length > 0).ToArray();
    }

    public static string JoinVisible(IReadOnlyList<string> tokens, int visibleCount, bool characterByCharacter)
    {
        if (tokens.Count == 0 || visibleCount <= 0)
            return string.Empty;

        // Counts above the token total show every token.
        var take = Math.Min(visibleCount, tokens.Count);
        var visible = tokens.Take(take);
        return characterByCharacter
            ? string.Concat(visible)
            : string.Join(' ', visible);
    }

    public static int TrailingDotCountForTick(int tick)
    {
        // With a cycle of 4 the count runs 0, 1, 2, 3 and repeats, so tick 5 gives 1 dot.
        var mod = tick % TrailingDotsCycleSeconds;
        return mod == TrailingDotsCycleSeconds ? 0 : mod;
    }
}
