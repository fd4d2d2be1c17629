/*
 * Effect codes with explicit hex values. The high nibble groups an effect family, as the regions
 * show, and the low nibble picks the variant within it.
 */
namespace Brireria.Core.Program.Models.Enums;

public enum AnimationType
{
    #region 无动画

    /// <summary>
    /// 0x00 means no effect and 0x01 random; the families start at 0x10.
    /// </summary>
    NONE_RENDER = 0x00,

    #endregion

    #region 随机动画

    RANDOM = 0x01,

    #endregion

    #region 扩展动画

    #region 点扩展动画

    /// <summary>
    /// Point expansions run left, top, right, bottom at low nibble 0–3. The move-in, shrink,
    /// stacking, laser and marquee families repeat that side order.
    /// </summary>
    LFET_EXPAND_IN = 0x10,
    TOP_EXPAND_IN = 0x11,
    RIGHT_EXPAND_IN = 0x12,
    BOTTOM_EXPAND_IN = 0x13,

    #endregion

    #region 中心扩展动画

    /// <summary>
    /// Center expansions continue the 0x1_ family at 0x14–0x16 instead of opening a new one.
    /// </summary>
    MIDDLE_EXPAND = 0x14,
    MIDDLE_TO_HORIZONTAL_EXPAND = 0x15,
    MIDDLE_TO_VERTICAL_EXPAND = 0x16,

    #endregion

    #endregion

    #region 移入动画

    LEFT_MOVE_IN = 0x20,
    TOP_MOVE_IN = 0x21,
    RIGHT_MOVE_IN = 0x22,
    BOTTOM_MOVING_IN = 0x23,

    #endregion

    #region 收缩动画

    LEFT_SHRINK_IN = 0x30,
    TOP_SHRINK_IN = 0x31,
    RIGHT_SHRINK_IN = 0x32,
    BOTTOM_SHRINK_IN = 0x33,
    VERTICAL_SHRINK = 0x34,
    HORIZONTAL_SHRINK_IN = 0x35,
    MIDDLE_SHRINK = 0x36,

    #endregion

    #region 滚动展开

    SCROLL_UNROLLING_FROM_UP = 0x40,
    SCROLL_UNROLLING_FROM_BOTTOM = 0x41,

    #endregion

    #region 遮挡门动画

    SHUT_DOOR_HORIZONTAL = 0x50,
    SHUT_DOOR_VERTICAL = 0x51,

    #endregion

    #region 百页窗动画

    SHUTTER_DOWN = 0x60,
    SHUTTER_RIGHT = 0x61,

    #endregion

    #region 特殊缩放动画

    SPECIAL_ZOOM = 0x70,

    #endregion

    #region 拼贴动画

    TILING = 0x80,

    #endregion

    #region 雷达动画

    RADAR = 0x90,

    #endregion

    #region 垂直交叉合并动画

    VERTICAL_CROSS_MERGE = 0xA0,

    #endregion

    #region 渐显渐隐动画

    FADE_IN = 0xB0,
    FADE_OUT = 0xB1,

    #endregion

    #region 层叠效果

    STACKING_FROM_LEFT = 0xC0,
    STACKING_FROM_UP = 0xC1,
    STACKING_FROM_RIGHT = 0xC2,
    STACKING_FROM_DOWN = 0xC3,

    #endregion

    #region 旋射到达

    LASER_LEFT = 0xD0,
    LASER_TOP = 0xD1,
    LASER_RIGHT = 0xD2,
    LASER_BOTTOM = 0xD3,

    #endregion

    #region 移动效果

    MARQUEE_LEFT = 0xE0,
    MARQUEE_UP = 0xE1,
    MARQUEE_RIGHT = 0xE2,
    MARQUEE_DOWN = 0xE3,

    #endregion

    #region 滚动效果

    /// <summary>
    /// Every value is explicit, so reordering members changes nothing, and a new effect needs an
    /// unused code.
    /// </summary>
    REVEAL_RENDER_TO_BOTTOM = 0xF0,
    REVEAL_RENDER_TO_UP = 0xF1,
    REVEAL_RENDER_MIDDLE_TO_VERTICAL = 0xF2,
    REVEAL_RENDER_VERTICAL_TO_MIDDLE = 0xF3,
    REVEAL_RENDER_LEFT_TO_RIGHT = 0xF4,
    REVEAL_RENDER_RIGHT_TO_LEFT = 0xF5,

    #endregion
}
