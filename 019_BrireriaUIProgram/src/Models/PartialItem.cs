/*
 * View model for a checkable, indexed entry with text and an image-visibility flag; each setter
 * notifies through SetProperty, so bindings refresh when a value changes.
 */
using Brireria.Base.Uitls.Models;
using System;

namespace Brireria.UI.Program.Models;

public class PartialItem : ViewModelBase
{
    private bool _iShowImage;
    public bool IShowImage { get => _iShowImage; set => SetProperty(ref _iShowImage, value); }

    private bool _isChecked;
    public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }

    private int _index;
    public int Index { get => _index; set => SetProperty(ref _index, value); }

    private string _textInfo;
    public string TextInfo { get => _textInfo; set => SetProperty(ref _textInfo, value); }
}
