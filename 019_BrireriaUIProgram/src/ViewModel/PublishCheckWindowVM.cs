/*
 * Shows the latest program-check errors grouped by page. It starts from the check manager's
 * current data and replaces the whole collection whenever a PublishCheckMessage carries a new one.
 */
using System.Collections.ObjectModel;
using Base.MessageCenter;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.ProgramCheck.Models;

namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    /// 发布前检查浮窗：按页列出最近一次节目检查的错误，每次检查（PublishCheckMessage）后刷新
    /// </summary>
    public class PublishCheckWindowVM : ViewModelBase
    {
        private ObservableCollection<PageErrorData> _pageErrors;

        public PublishCheckWindowVM()
        {
            _pageErrors = ProgramCheckManager.GetInstance().GetProgramErrorData();
            MessageCenter.Instance.Subscribe("PublishCheckMessage", OnPublishCheckMessage);
        }

        public ObservableCollection<PageErrorData> PageErrors
        {
            get => _pageErrors;
            set => SetProperty(ref _pageErrors, value);
        }

        private void OnPublishCheckMessage(object sender, MessageEventArgs e)
        {
            // Messages carrying any other data type leave the list unchanged.
            if (e.Data is ObservableCollection<PageErrorData> pageErrors)
            {
                // The whole collection is replaced rather than edited, so the view sees it through
                // the notification from SetProperty.
                PageErrors = pageErrors;
            }
        }
    }
}
