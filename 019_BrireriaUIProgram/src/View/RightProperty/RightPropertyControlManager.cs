/*
 * Builds and caches the right-hand property panel for a selected widget. It pairs a view with a
 * view model, chosen by the widget's media type, its Office subtype and the JT flag. A key made
 * from those three parts decides reuse, so later widgets of the same kind get the same view and
 * view model instance. The caller's callbacks are applied only when a panel is first built.
 */
using System.Windows.Controls;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.UI.Program.View.RightProperty.Office;
using Brireria.UI.Program.ViewModel.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty.EnvironmentalMonitoring;
using Brireria.UI.Program.ViewModel.RightProperty.Gif;
using Brireria.UI.Program.ViewModel.RightProperty.HTML;
using Brireria.UI.Program.ViewModel.RightProperty.Image;
using Brireria.UI.Program.ViewModel.RightProperty.Office;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Brireria.UI.Program.ViewModel.RightProperty.Video;
using Brireria.UI.Program.ViewModel.RightProperty.Weather;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 右侧属性面板工厂：按选中组件的媒体类型（文档再按 Office 类型，有 JT 版的再按是否 JT 节目）取面板，
/// 面板的 DataContext 为对应的属性视图模型。每种面板只建一次，之后复用。没有面板的类型返回 null。
/// </summary>
public class RightPropertyControlManager : NormalSingleton<RightPropertyControlManager>
{
    /// <summary>
    /// Cache keyed by "type-officeType-jt"; entries are never removed here.
    /// </summary>
    private readonly Dictionary<string, UserControl> _controls = new();

    /// <summary>
    /// 取选中组件的属性面板；新建时设置节目检查回调，并交给 setTextAction（文字面板由此取得编辑文字的入口）。
    /// </summary>
    public UserControl? GetOrCreatePropertyControl(WidgetData widget, Action programCheck, bool isJt = false,
        Action<WidgetPropertyBaseViewModel>? setTextAction = null)
    {
        // A null widget, a null type, or a type string that doesn't parse as MediaTypeEnum yields
        // no panel.
        if (widget?.Type == null || !Enum.TryParse(widget.Type, out MediaTypeEnum type))
        {
            return null;
        }

        // Only Office widgets get a subtype; for all other widgets it stays null and becomes an
        // empty middle part of the key.
        var officeType = type == MediaTypeEnum.OfficeControl ? widget.GetMetadata<OfficeData>()?.OfficeType : null;
        // These types have separate JT view models. For every other type the JT flag is forced to
        // false in the key, so JT and non-JT programs share one panel.
        var hasJtPanel = type is MediaTypeEnum.PICTURE or MediaTypeEnum.GIF or MediaTypeEnum.VIDEO or MediaTypeEnum.HTML
            or MediaTypeEnum.ARCH_TEXT or MediaTypeEnum.SIMPLE_WEATHER or MediaTypeEnum.RT_MEDIA;
        // For example, a JT picture gives "PICTURE--True", a Word document gives
        // "OfficeControl-Word-False", and a JT RSS widget gives "SIMPLE_RSS--False".
        var key = $"{type}-{officeType}-{isJt && hasJtPanel}";
        // A cached panel is returned as is; this call's programCheck and setTextAction are not
        // applied to it.
        if (_controls.TryGetValue(key, out var control))
        {
            return control;
        }

        (WidgetPropertyBaseViewModel? Vm, UserControl? View) panel = type switch
        {
            MediaTypeEnum.PICTURE => (isJt ? new JtImagePropertyViewModel() : new CommonImagePropertyViewModel(), new ImagePropertyControl()),
            MediaTypeEnum.GIF => (isJt ? new JtGifPropertyViewModel() : new CommonGifPropertyViewModel(), new GifPropertyControl()),
            MediaTypeEnum.VIDEO => (isJt ? new JtVideoPropertyViewModel() : new CommonVideoPropertyViewModel(), new VideoPropertyControl()),
            MediaTypeEnum.HTML => (isJt ? new JtHtmlPropertyViewModel() : new HtmlPropertyViewModel(), new HtmlPropertyControl()),
            MediaTypeEnum.ARCH_TEXT => (new TextPropertyControlViewModel { IsJt = isJt }, new TextPropertyControl()),
            MediaTypeEnum.COLORFUL_TEXT => (new ColorTextPropertyControlViewModel(), new ColorTextPropertyControl()),
            MediaTypeEnum.SIMPLE_RSS => (new RssPropertyViewModel(), new RssPropertyControl()),
            MediaTypeEnum.SIMPLE_WEATHER => (isJt ? new WeatherJtPropertyControlViewModel() : new WeatherPropertyControlViewModel(), new WeatherPropertyControl()),
            MediaTypeEnum.RT_MEDIA => (isJt ? new RealTimeJtPropertyControlViewModel() : new RealTimePropertyControlViewModel(), new RealTimePropertyControl()),
            MediaTypeEnum.TABLE => (new TablePropertyControlViewModel(), new TablePropertyControl()),
            MediaTypeEnum.DATABASE => (new DataBasePropertyControlViewModel(), new DataBasePropertyControl()),
            MediaTypeEnum.OfficeControl => officeType switch
            {
                OfficeDataType.Word => (new WordPropertyControlViewModel(), new WordPropertyControl()),
                OfficeDataType.Excel => (new ExcelPropertyControlViewModel(), new ExcelPropertyControl()),
                OfficeDataType.Ppt => (new PptPropertyControlViewModel(), new PptPropertyControl()),
                OfficeDataType.Pdf => (new PdfPropertyControlViewModel(), new PdfPropertyControl()),
                _ => (null, null)
            },
            _ => (null, null)
        };
        var (vm, view) = panel;
        // Unsupported types, and Office subtypes other than Word, Excel, Ppt and Pdf, return here
        // without caching, so the switch runs again on every call.
        if (vm == null)
        {
            return null;
        }

        // The callbacks are attached before the view model becomes the DataContext, so
        // setTextAction receives it before it is bound.
        vm.ProgramCheckAction = programCheck;
        setTextAction?.Invoke(vm);
        (vm as RssPropertyViewModel)?.AttachLanguageListener();
        // view can't be null here, because every switch arm sets both parts or neither.
        view.DataContext = vm;
        _controls[key] = view;
        return view;
    }
}
