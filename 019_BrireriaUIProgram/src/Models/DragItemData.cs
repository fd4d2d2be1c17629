/*
 * Holds the display data of a draggable widget item: media type, name, enabled flag, tooltip and
 * language key. It raises change notifications for the UI, and derives the icon path from the
 * media type through IconHelper; subclasses may override this.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.UI.Program.Models;

public class DragItemData : ViewModelBase
{
    public DragItemData(MediaTypeEnum mediaType, string name, bool? isEnable = true, string toolTips = null,string langKey=null)
    {
        MediaType = mediaType;
        WidgetName = name;
        // A null isEnable becomes true, so only an explicit false disables the item.
        IsEnable = isEnable ?? true;
        ToolTips = toolTips;
        LangKey = langKey;
    }

    /// <summary>
    /// LangKey raises no change notification, unlike the other properties.
    /// </summary>
    public string LangKey { get; set; }
    private MediaTypeEnum _mediaType;
    public MediaTypeEnum MediaType
    {
        get => _mediaType;
        // These setters raise PropertyChanged on every assignment, even when the value is
        // unchanged.
        set
        {
            _mediaType = value;
            RaisePropertyChanged("MediaType");
        }
    }
    private bool _isEnable;
    public bool IsEnable
    {
        get => _isEnable;
        set
        {
            _isEnable = value;
            RaisePropertyChanged("IsEnable");
        }
    }
    private string _toolTips;
    public string ToolTips
    {
        get => _toolTips;
        set
        {
            _toolTips = value;
            RaisePropertyChanged("ToolTips");
        }
    }

    public virtual string IconSource { get => IconHelper.GetIconPath(MediaType); }

    private string _widgetName;
    public string WidgetName
    {
        get => _widgetName;
        set
        {
            _widgetName = value;
            RaisePropertyChanged("WidgetName");
        }
    }
}
