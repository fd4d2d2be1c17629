/*
 * Holds the private state of the program editor view model, grouped by area. The groups cover the
 * program and its pages, the canvas and selected widget, border choices, the media library and
 * device import, the AI windows, and command backing fields. The other parts of the partial class
 * read and write these members; no logic lives in this part. Three members are private
 * auto-properties rather than fields, but they are used the same way.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Core.Program.JtProgram;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.ProgramImport.Model;
using Brireria.UI.Cloud.AIAgent;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.BottomTab;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    /// 节目编辑：各属性的私有字段与常量
    /// </summary>
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// 新建控件位置的最大尝试次数，也是发布进度的满值
        /// </summary>
        private const int MaxRetry = 100;

        /// <summary>
        /// 交通协议一行的结束符（组件行显示时去掉）
        /// </summary>
        private const string Jt_Protocol_Separator = "\r\n";

        #region 节目与页
        private ProgramType _programType;
        private JtProgram _jtProgram;
        private string _JtProgramProtocol;
        private bool _isJT;
        private bool _isSuperWideProgram;
        private bool _isSupportPageDuration;
        private bool _isHDMIInSupport;
        private bool _isEnvironmentMediaSupport;
        private int _selectSceneIndex;
        private int _programLoadSequence;
        private bool _programSwitchLoadInProgress;
        private bool _deferredVmInitCompleted;
        private Action _sceneDataChanged;
        private Action _sceneDataQtChanged;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread it was created on, so its handler
        /// may touch UI state directly.
        /// </summary>
        private DispatcherTimer _timer;
        private List<string> ExportImageList { get; set; }
        #endregion

        #region 控件与画布
        private WidgetData _selectedWidget;
        private UserControl _currentControl;
        private bool _isUserCustomerLayout;
        private bool _isShowNoWid;
        private bool _canvasPanelVisibility;
        private bool _isShowResolutionTip;
        private bool _isPreviewLoading;
        private bool _textEditAiResizeSuppressHeld;
        private bool IsDruging { get; set; }
        private bool IsUpdating { get; set; }
        private int _selectedTabIndex;
        private int _selectedPropertySettingIndex;
        private WidContainerSettingControlViewModel _widContainerSettingControlViewModel;
        private ObservableCollection<LayoutBorderModel> customLayoutBorders;
        #endregion

        #region 边框
        private MemberValue _borderTypeSelected;
        private MemberValue _borderStylesSelected;
        private MemberValue _patternStylesSelected;
        private bool _isAntiClockWise;
        private bool _isHasBorder;
        private bool _isHasBorderColor;
        #endregion

        #region 媒体库
        private MediumDragHandler _mediumDragHandler;
        private MediumDropHandler mediumDropHandler;
        private bool _mediumHeaderVisibility;
        private bool _mediumImportVisibility;
        private bool _noFindMediumVisibility;
        private bool _importing;
        /// <summary>
        /// The same task type that the device program window queues when it imports a program from
        /// a device.
        /// </summary>
        private ProgramImportFromDeviceTask _importTask;
        #endregion

        #region AI
        private AiAgentWindow aiAgentWindow;
        private bool _isOpeningAiAgentWindow;
        private TipsMessageWindow _tipsMessageWindow;
        #endregion

        #region 命令
        private ICommand _toolbarCommand;
        private ICommand _durationChangedCommand;
        /// <summary>
        /// Typed as DelegateCommand&lt;object&gt; rather than ICommand, so the concrete command's
        /// own members stay reachable through this field.
        /// </summary>
        private DelegateCommand<object> _programPreviewCommand;
        private ICommand _partialUpdateCommand;
        private ICommand publishCommand;
        private ICommand batchPublishCommand;
        private ICommand tabSelectionChangedCommand;
        private ICommand _publishingTaskCenterClickCommand;
        private ICommand _publisherrorTaskCenterClickCommand;
        private ICommand _againImportCommand;
        private ICommand _CancelCommand;
        private ICommand _deleteCommand;
        #endregion
    }
}
