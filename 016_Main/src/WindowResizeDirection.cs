namespace Main
{
    /// <summary>
    /// Members start at 1, so the default value 0 matches no direction.
    /// </summary>
    public enum WindowResizeDirection
    {
        Left = 1,// 左边   控制宽度
        Right = 2,// 右边   控制宽度
        Top = 3,// 上边  控制高度
        TopLeft = 4,// 左上角   控制宽高、左边距  上边距
        TopRight = 5,// 右上角   控制宽高、上边距
        Bottom = 6,// 下边    控制高度
        BottomLeft = 7,// 左下角    控制宽度、高度、左边距
        BottomRight = 8 // 右下角  控制宽度、高度

    }
}
