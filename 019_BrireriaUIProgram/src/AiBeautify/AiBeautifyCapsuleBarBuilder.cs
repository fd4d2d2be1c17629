/*
 * Builds the right-aligned capsule button strip for the playlist editor, and checks whether a
 * scene has any widget the capsule entry supports. Build adds four buttons in a fixed
 * left-to-right order. Each button comes from CreateButtonCore, which applies the shared size,
 * style, text and icon as dynamic resource references and binds Visibility and Command to the view
 * model. One of two CreateButton overloads then sets the right margin as a constant or as a
 * binding. The eligibility check scans page widgets first, then container widgets, and stops at
 * the first supported one.
 */
using System;
using Config;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Program.ViewModel;
using WPF.UI.Toolkit.Controls.Buttons;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// AI 美化胶囊编辑框按钮条。
/// 按钮顺序：AI Resize | AI Beautify/美化 | AI 撤销 | AI 重新美化，统一样式 <c>AiProgramCapsuleIconTextButton</c>。
/// </summary>
internal static class AiBeautifyCapsuleBarBuilder
{
    /// <summary>
    /// Applied through SetResourceReference, so the style is looked up dynamically and follows
    /// later resource dictionary changes.
    /// </summary>
    private const string CapsuleStyleKey = "AiProgramCapsuleIconTextButton";
    private const double CapsuleIconSize = 20;

    public static FrameworkElement Build(PlayListEditViewModel vm)
    {
        // The view model becomes the binding Source of every button, so a null one is rejected
        // before any binding is created.
        ArgumentNullException.ThrowIfNull(vm);

        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        // Only this button takes its margin from a view model binding and gets an automation id;
        // the others use a fixed right margin.
        panel.Children.Add(CreateButton(
            vm,
            "AiResize_Button",
            "AiResize_Icon",
            nameof(PlayListEditViewModel.AiResizeCapsuleButtonVisibility),
            nameof(PlayListEditViewModel.AiResizeCapsuleCommand),
            nameof(PlayListEditViewModel.AiResizeCapsuleButtonMargin),
            "program-playlist-edit.ai-resize-button"));
        // A right margin of 8 separates it from the next button; the last button uses 0 so the
        // strip ends flush right.
        panel.Children.Add(CreateButton(
            vm,
            "AiBeautify_Entry",
            "AiBeautify_Icon_Wand",
            nameof(PlayListEditViewModel.AiCapsuleBeautifyButtonVisibility),
            nameof(PlayListEditViewModel.AiBeautifyEntryCommand),
            8d));
        panel.Children.Add(CreateButton(
            vm,
            "AiBeautify_Revert",
            "AiBeautify_Icon_Revert",
            nameof(PlayListEditViewModel.AiCapsuleRevertButtonVisibility),
            nameof(PlayListEditViewModel.AiBeautifyRevertCommand),
            8d));
        panel.Children.Add(CreateButton(
            vm,
            "AiBeautify_Rebeautify",
            "AiBeautify_Icon_Rebeautify",
            nameof(PlayListEditViewModel.AiCapsuleRebeautifyButtonVisibility),
            nameof(PlayListEditViewModel.AiBeautifyRebeautifyCommand),
            0));
        return panel;
    }

    /// <summary>
    /// Fixed-margin variant: only the right edge is set, so 8 yields Thickness(0,0,8,0).
    /// </summary>
    private static ActionButton CreateButton(
        PlayListEditViewModel vm,
        string contentResourceKey,
        string iconResourceKey,
        string visibilityPath,
        string commandPath,
        double rightMargin)
    {
        var button = CreateButtonCore(vm, contentResourceKey, iconResourceKey, visibilityPath, commandPath);
        button.Margin = new Thickness(0, 0, rightMargin, 0);
        return button;
    }

    /// <summary>
    /// Bound-margin variant: the whole Margin follows the view model property named by marginPath,
    /// and a null or empty automationId leaves AutomationId unset.
    /// </summary>
    private static ActionButton CreateButton(
        PlayListEditViewModel vm,
        string contentResourceKey,
        string iconResourceKey,
        string visibilityPath,
        string commandPath,
        string marginPath,
        string? automationId)
    {
        var button = CreateButtonCore(vm, contentResourceKey, iconResourceKey, visibilityPath, commandPath);
        button.SetBinding(FrameworkElement.MarginProperty, new Binding(marginPath) { Source = vm });
        if (!string.IsNullOrEmpty(automationId))
        {
            System.Windows.Automation.AutomationProperties.SetAutomationId(button, automationId);
        }
        return button;
    }

    /// <summary>
    /// Content and icon are set from resource keys, so they re-resolve when the dictionary changes;
    /// Visibility and Command bind by property name with the view model as explicit Source, so they
    /// do not depend on the button's DataContext.
    /// </summary>
    private static ActionButton CreateButtonCore(
        PlayListEditViewModel vm,
        string contentResourceKey,
        string iconResourceKey,
        string visibilityPath,
        string commandPath)
    {
        var button = new ActionButton
        {
            MinHeight = 36,
            MinWidth = 96,
            IconWidth = CapsuleIconSize,
            IconHeight = CapsuleIconSize,
            FontWeight = FontWeights.Medium,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, CapsuleStyleKey);
        button.SetResourceReference(ContentControl.ContentProperty, contentResourceKey);
        button.SetResourceReference(ActionButton.DefaultIconSourceProperty, iconResourceKey);
        button.SetBinding(UIElement.VisibilityProperty, new Binding(visibilityPath) { Source = vm });
        button.SetBinding(ButtonBase.CommandProperty, new Binding(commandPath) { Source = vm });
        return button;
    }
}

/// <summary>胶囊入口资格：场景（含容器内）是否存在受支持的 widget。</summary>
internal static class AiBeautifyCapsuleEligibility
{
    /// <summary>
    /// Returns true on the first supported widget, checking the page's own widgets before those
    /// inside containers. A null scene or page returns false, and null widget lists, containers or
    /// contents are skipped. Example: no page widgets and one container holding a supported widget
    /// gives true.
    /// </summary>
    public static bool HasEligiblePictureOrText(Core.Program.Model.Data.SceneData? scene)
    {
        if (scene?.Page == null)
            return false;

        if (scene.Page.Widgets != null)
        {
            foreach (var widget in scene.Page.Widgets)
            {
                if (IsEligible(widget))
                    return true;
            }
        }

        if (scene.Page.WidgetContainers == null)
            return false;

        foreach (var container in scene.Page.WidgetContainers)
        {
            var widgets = container?.Contents?.Widgets;
            if (widgets == null)
                continue;

            foreach (var widget in widgets)
            {
                if (IsEligible(widget))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null widget passes a null type to IsSupported, which makes the decision.
    /// </summary>
    private static bool IsEligible(Core.Program.Model.Data.WidgetData? widget) =>
        AiBeautifyWidgetSupport.IsSupported(widget?.Type);
}
