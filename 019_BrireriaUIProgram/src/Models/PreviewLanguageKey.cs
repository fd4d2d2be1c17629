/*
 * Keys that each name one piece of preview renderer text, such as a button label or a not-found
 * message.
 */
namespace Brireria.UI.Program.Models;

/// <summary>
/// 预览渲染器界面文案的键
/// </summary>
public enum PreviewLanguageKey
{
    FILE_NOT_FOUND,
    MEDIA_NOT_FOUND,
    PUBLISH_CENTER,
    DELETE_BUTTON_TEXT,
    UP_BUTTON_TEXT,
    DOWN_BUTTON_TEXT,
    TOP_BUTTON_TEXT,
    BOTTOM_BUTTON_TEXT,
    AI_EDIT_MEDIA,
    AI_CREATE_MEDIA
}
