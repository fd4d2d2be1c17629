/*
 * Carries one accepted text edit out of the property panel: the kind of property that changed and
 * the whole editing selection after the change, both set once in the constructor and read-only.
 */
using System;
using Brireria.UI.Program.AiBeautify.Editor;

namespace Brireria.UI.Program.ViewModel.AiBeautify.Editor;

/// <summary>编辑中的文本属性变化。</summary>
public sealed class AiBeautifyPropertyChangedEventArgs : EventArgs
{
    /// <summary>初始化属性事件。</summary>
    public AiBeautifyPropertyChangedEventArgs(
        AiBeautifyPropertyChangeKind kind,
        AiBeautifyEditorSelection selection)
    {
        Kind = kind;
        Selection = selection;
    }

    /// <summary>变化类型。</summary>
    public AiBeautifyPropertyChangeKind Kind { get; }

    /// <summary>对应的编辑中文本快照。</summary>
    public AiBeautifyEditorSelection Selection { get; }
}
