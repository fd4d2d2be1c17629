/*
 * Width and height in pixels that a PDF-to-image conversion receives; they are read-only after
 * construction, and the constructor accepts any values without checking them.
 */
namespace Brireria.Base.Utils.Helper.Office;

/// <summary>
/// PDF 转图片参数：每页缩放到宽高（像素）之内
/// </summary>
public class PdfConversionParameters : IOfficeConversionParameters
{
    public PdfConversionParameters(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }

    public int Height { get; }
}
