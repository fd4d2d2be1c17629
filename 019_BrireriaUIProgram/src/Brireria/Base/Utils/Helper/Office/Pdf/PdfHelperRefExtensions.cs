/*
 * Adapts PdfHelper.GetImages to a call that takes a ref list. It calls the out form and assigns
 * the list it produces to the caller's variable, so any list passed in is replaced rather than
 * filled. It then returns the same result code.
 */
using System.Collections.Generic;
using System.Threading;

namespace Brireria.Base.Utils.Helper.Office.Pdf;

/// <summary>
/// PdfHelper.GetImages 的 ref 形式（调用方以 ref 传入结果列表）；转给 out 形式，结果写回该变量
/// </summary>
public static class PdfHelperRefExtensions
{
    public static OfficeHelperResultCode GetImages(this PdfHelper helper, string filePath, string outputPath,
        ref List<string> outputImages, PdfConversionParameters conversionParameters,
        CancellationToken cancellationToken)
    {
        var result = helper.GetImages(filePath, outputPath, out List<string> images, conversionParameters,
            cancellationToken);
        outputImages = images;
        return result;
    }
}
