using System.IO;
using System.Runtime.InteropServices;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper.Office.PPT;

/// <summary>
/// 通过演示程序的 COM 自动化（PowerPoint 与 WPS 演示对象模型相同）把每张幻灯片导出为 PNG：0.png、1.png…
/// </summary>
public abstract class PptHelperByComBase : IOfficeHelper
{
    /// <summary>
    /// 自动化程序的 ProgID
    /// </summary>
    protected abstract string ProgId { get; }

    public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages,
        IOfficeConversionParameters conversionParameters)
    {
        outputImages = new List<string>();
        if (!ParameterVerification(filePath, outputPath, conversionParameters, out var parameterResult))
        {
            return parameterResult;
        }

        if (conversionParameters is not PptConversionParameters)
        {
            return OfficeHelperResultCode.InconsistentRequestParameterTypes;
        }

        var appType = Type.GetTypeFromProgID(ProgId);
        if (appType == null)
        {
            return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
        }

        dynamic app = null;
        dynamic presentation = null;
        try
        {
            app = Activator.CreateInstance(appType);
            // 只读、无标题、无窗口打开
            presentation = app.Presentations.Open(filePath, -1, 0, 0);
            int count = presentation.Slides.Count;
            for (var i = 1; i <= count; i++)
            {
                var imagePath = Path.Combine(outputPath, $"{i - 1}.png");
                presentation.Slides[i].Export(imagePath, "PNG");
                outputImages.Add(imagePath);
            }

            return OfficeHelperResultCode.Success;
        }
        catch (COMException e)
        {
            NLogHelper.LogError($"{ProgId} 导出幻灯片失败 COMException", e);
            return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
        }
        catch (Exception e)
        {
            NLogHelper.LogError($"{ProgId} 导出幻灯片失败", e);
            return OfficeHelperResultCode.OtherError;
        }
        finally
        {
            if (presentation != null)
            {
                presentation.Close();
                Marshal.ReleaseComObject(presentation);
            }

            if (app != null)
            {
                app.Quit();
                Marshal.ReleaseComObject(app);
            }
        }
    }

    public bool ParameterVerification(string filePath, string outputPath,
        IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
    {
        return IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters,
            out officeHelperResultCode);
    }
}
