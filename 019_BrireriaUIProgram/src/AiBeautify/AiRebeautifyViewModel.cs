/*
 * Backs the re-beautify dialog. ApplyStyleQueryResult refills both option lists behind a localized
 * auto entry and selects auto in each. Bindings then set the selections and Prompt.
 * GetSubmitSelection turns them into what is sent: auto style as "auto", auto composition as null
 * and a blank prompt as null.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>「重新美化」参数窗：风格、构图与补充要求。</summary>
public sealed class AiRebeautifyViewModel : ViewModelBase
{
    /// <summary>风格「自动」的提交值，与首次美化相同。</summary>
    public const string AutoStyleId = "auto";

    private AiBeautifyOptionItem? _selectedStyle;
    private AiBeautifyOptionItem? _selectedComposition;
    private string _prompt = string.Empty;

    public ObservableCollection<AiBeautifyOptionItem> Styles { get; } = new();

    public ObservableCollection<AiBeautifyOptionItem> Compositions { get; } = new();

    public AiBeautifyOptionItem? SelectedStyle
    {
        get => _selectedStyle;
        set => SetProperty(ref _selectedStyle, value);
    }

    public AiBeautifyOptionItem? SelectedComposition
    {
        get => _selectedComposition;
        set => SetProperty(ref _selectedComposition, value);
    }

    public string Prompt
    {
        get => _prompt;
        // A null from a binding is stored as empty text, so Prompt is never null.
        set => SetProperty(ref _prompt, value ?? string.Empty);
    }

    /// <summary>
    /// Each list starts with an "auto" option, which is selected. Auto style submits "auto"; auto
    /// composition submits no composition.
    /// </summary>
    public void ApplyStyleQueryResult(
        IReadOnlyList<AiBeautifyOptionItem> styles,
        IReadOnlyList<AiBeautifyOptionItem> compositions)
    {
        ArgumentNullException.ThrowIfNull(styles);
        ArgumentNullException.ThrowIfNull(compositions);
        var autoName = ResourceDictionaryManager.GetResource("AiBeautify_Style_Auto");

        // Clearing and refilling keeps the same collection objects, so bound lists update without
        // rebinding.
        Styles.Clear();
        Styles.Add(new AiBeautifyOptionItem { Id = AutoStyleId, Name = autoName });
        // Items with blank ids are dropped; if they were kept, a blank style would submit as auto
        // and a blank composition as none.
        foreach (var style in styles.Where(s => !string.IsNullOrWhiteSpace(s?.Id)))
            Styles.Add(style);

        Compositions.Clear();
        // The empty id is what marks auto composition, and GetSubmitSelection turns it into null.
        Compositions.Add(new AiBeautifyOptionItem { Id = string.Empty, Name = autoName });
        foreach (var composition in compositions.Where(c => !string.IsNullOrWhiteSpace(c?.Id)))
            Compositions.Add(composition);

        SelectedStyle = Styles[0];
        SelectedComposition = Compositions[0];
    }

    /// <summary>提交参数：风格 id（无选中为 auto）、构图 id（自动为 null）、补充要求（空白为 null）。</summary>
    public (string StyleId, string? CompositionId, string? Prompt) GetSubmitSelection()
    {
        var styleId = string.IsNullOrWhiteSpace(SelectedStyle?.Id) ? AutoStyleId : SelectedStyle!.Id;
        var compositionId = string.IsNullOrWhiteSpace(SelectedComposition?.Id) ? null : SelectedComposition!.Id;
        // Example: "  warm tones " is sent as "warm tones", and a prompt of only spaces is sent as
        // null.
        var prompt = string.IsNullOrWhiteSpace(Prompt) ? null : Prompt.Trim();
        return (styleId, compositionId, prompt);
    }
}
