/*
 * Regenerates an Excel widget's page images for its current window size and hands them to the
 * widget's document preview, with a loading state shown in between.
 */
using Brireria.Base.Utils.Helper.Office;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;

namespace Brireria.UI.Program.ViewModel.RightProperty.Office
{
    /// <summary>
    /// Excel 控件属性面板
    /// </summary>
    public class ExcelPropertyControlViewModel : OfficePropertyControlViewModel
    {
        /// <summary>
        /// 按当前窗口尺寸重新转换表格图片并交给预览
        /// </summary>
        public void ReloadOfficePictureList()
        {
            if (SelectWidget == null)
            {
                return;
            }

            var preview = PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) as DocumentWidgetPreview;
            preview?.SetLoadingShow(true);
            // Captured so the callback can tell whether the selection changed; images go to the
            // preview only if the same widget is still selected.
            var selectWidget = SelectWidget;
            OfficeToImageGroupHelper.OfficeToImageGroup(selectWidget, code =>
            {
                if (code == OfficeHelperResultCode.Success && OfficeData != null && ReferenceEquals(SelectWidget, selectWidget))
                {
                    preview?.SetPictureList(OfficeData.ImagePaths);
                }
                // Loading is hidden and data saved on every result, including failure or a changed
                // selection.
                preview?.SetLoadingShow(false);
                SaveWidgetData();
            });
        }
    }
}
