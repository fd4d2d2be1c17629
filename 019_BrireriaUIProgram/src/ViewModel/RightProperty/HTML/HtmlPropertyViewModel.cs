/*
 * Edits a web-page widget. On selection it removes CRLF from the data source, loads the widget's
 * Metadata into an HtmlMediaInfo, and shows the refresh period in minutes. Two handlers then keep
 * the panel, the model and storage in step: ModelPropertyChanged writes a changed RefreshPeriod
 * back to the metadata in milliseconds. WidgetModel_PropertyChanged saves every widget change,
 * updates the preview duration, and runs the program check after a data source change. Both
 * handlers are detached while the view data loads and attached again afterwards.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.HtmlMedia;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.View;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel.RightProperty;
using System;
using System.Windows;

namespace Brireria.UI.Program.ViewModel.RightProperty.HTML
{
    /// <summary>
    /// 网页属性视图模型
    /// </summary>
    public class HtmlPropertyViewModel: WidgetPropertyBaseViewModel
    {
        private HtmlMediaInfo _htmlMediaInfo;

        /// <summary>Web 媒体字段编辑对象</summary>
        public HtmlMediaInfo HtmlMediaInfoData
        {
            get => _htmlMediaInfo;
            set => SetProperty(ref _htmlMediaInfo, value, true);
        }

        /// <summary>刷新周期（单位：分钟）</summary>
        public long RefreshPeriod
        {
            get => _refreshPeriod;
            set => SetProperty(ref _refreshPeriod, value, true);
        }

        /// <summary>
        /// This value is in minutes, whereas the metadata holds milliseconds. It stays 10 until
        /// InitViewData replaces it with the value read from the metadata.
        /// </summary>
        private long _refreshPeriod = 10;

        public HtmlPropertyViewModel()
        {
            
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            if (value == null)
            {
                return;
            }
            // Line breaks are removed from the stored data source before the handlers and view
            // data are set up.
            if (SelectWidget.DataSource.Contains("\r\n"))
            {
                SelectWidget.DataSource = SelectWidget.DataSource.Replace("\r\n", "");
            }
            // Both handlers are detached before InitViewData. Otherwise setting HtmlMediaInfoData
            // and RefreshPeriod during loading would trigger ModelPropertyChanged and save back
            // the values just read.
            value.PropertyChanged -= WidgetModel_PropertyChanged;
            //选中的控件改变
            PropertyChanged -= ModelPropertyChanged;
            WidgetOrderName = string.Format(ResourceDictionaryManager.GetResource("Program_Html"), value.ZOrder);
            InitViewData();
            // The handlers are reattached only after loading, and the removal above keeps one
            // subscription per handler when the same widget is selected again.
            value.PropertyChanged += WidgetModel_PropertyChanged;
            PropertyChanged += ModelPropertyChanged;
        }

        private void InitViewData()
        {
            if (SelectWidget == null || SelectWidget.Metadata == null)
            {
                return;
            }
            InitHtmlMediaInfo();
            // The metadata holds milliseconds; for example, 600000 / 60 / 1000 = 10 minutes. Any
            // period under one minute, such as 30000, divides to 0 and is shown as 1.
            long refreshPeriod = HtmlMediaInfoData.RefreshPeriod / 60L / 1000L;
            RefreshPeriod = refreshPeriod > 0 ? refreshPeriod : 1L;
        }

        /// <summary>
        /// 初始化HtmlMediaInfoData
        /// </summary>
        private void InitHtmlMediaInfo()
        {
            // Metadata that is already an HtmlMediaInfo is used directly.
            if (SelectWidget.Metadata is HtmlMediaInfo info)
            {
                HtmlMediaInfoData = info;
                return;
            }
            // Otherwise the metadata's text form is parsed as JSON, and a null result gives a
            // fresh HtmlMediaInfo. The object is then written back to Metadata, so later
            // selections take the fast branch above.
            var result = iJsonConvert.DeserializeObject<HtmlMediaInfo>(SelectWidget.Metadata.ToString());
            HtmlMediaInfoData = result != null ? result : new HtmlMediaInfo();
            SelectWidget.Metadata = HtmlMediaInfoData;
        }

        /// <summary>
        /// View绑定的Model的属性改变      
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                if (SelectWidget == null)
                {
                    return;
                }
                switch (e.PropertyName)
                {
                    case "RefreshPeriod":
                        // Minutes are converted back to milliseconds (for example, 10 * 60 * 1000
                        // = 600000) and saved at once.
                        HtmlMediaInfoData.RefreshPeriod = ((int)RefreshPeriod) * 60 * 1000;
                        SaveWidgetData();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here instead of propagating into the property-change
                // notification.
                NLogHelper.LogError("Html ModelPropertyChanged", ex);
            }
        }

        /// <summary>
        /// 选中控件的对象属性发生了改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WidgetModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (SelectWidget == null)
            {
                return;
            }
            HtmlWidgetPreview htmlWidgetPreview = null;
            if (SelectWidget != null)
            {
                // Only an HTML preview takes the duration update; any other preview type leaves
                // htmlWidgetPreview null.
                if (PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is HtmlWidgetPreview htmlPreview)
                {
                    htmlWidgetPreview = htmlPreview;
                }
            }
            bool isToCheckProgram = false;
            switch (e.PropertyName)
            {
                case "Duration":
                    if (htmlWidgetPreview != null)
                    {
                        htmlWidgetPreview.SetWidgetDuration(SelectWidget.Duration);
                    }
                    break;
                case "DataSource":
                    isToCheckProgram = true;
                    break;
            }
            // Every property change is saved. The program check runs after the save, so it sees
            // the new data source.
            SaveWidgetData();
            if (isToCheckProgram)
            {
                ProgramCheckAction?.Invoke();
            }
        }
    }
}
