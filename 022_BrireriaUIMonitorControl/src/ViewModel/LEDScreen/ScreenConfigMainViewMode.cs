/*
 * Keeps the cabinet grid behind the screen-configuration canvas and turns mouse drags and
 * arrow-key steps into wiring on the selected port. Cell changes go through WireCell, Unplug,
 * ResizeGrid or Reset. RecalculatePositions then rebuilds the pixel offsets, and RefreshView
 * redraws on the UI thread when a canvas is attached. Undo compares a cloned snapshot with
 * _baseline, and CommitUndoStep pushes only when the layout differs, so a whole drag or key
 * session becomes one step. The caller sets IsMouseDown on press and calls UndoMouseUp and
 * SetPortLoadPercentOnMouseRelease on release. Keyboard wiring is wrapped in BeginKeyboardWiring
 * and EndKeyboardWiring.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.ScreenConfig;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.View.LEDScreen;

namespace Brireria.UI.MonitorControl.ViewModel.LEDScreen
{
    /// <summary>
    /// 配屏画布（箱体连线）。画布是 Col × Row 个格子，每格一个箱体（接收卡），按行优先存于 Cabniets。
    /// 选中一个网口后，按住鼠标划过格子（或按方向键）即按划过的顺序把箱体接入该网口，ConnectIndex 为其在网口中的序号；
    /// “清除”模式（IsBlank）下划过的格子变为空箱体。PortIndex 255 为未接网口，254 为空箱体，两者都不算接线。
    /// 每次接线结束（鼠标抬起、方向键松开）、改行列或改箱体宽高记一步撤销，并经 DrawMouseUp 交出布局以刷新网口带载。
    /// 画布、标尺与缩放由视图加载时交给本类；未交给时只维护数据，不绘制。
    /// </summary>
    public class ScreenConfigMainViewMode : ViewModelBase
    {
        /// <summary>未接网口</summary>
        private const byte NoPort = 255;

        /// <summary>空箱体</summary>
        private const byte BlankPort = 254;

        /// <summary>
        /// The grid starts at 1 × 1 with a 128 × 128 cabinet size, so the constructor builds one
        /// unwired 128 × 128 cell.
        /// </summary>
        private int _col = 1;
        private int _row = 1;
        private int _width = 128;
        private int _height = 128;
        /// <summary>
        /// -1 means no port is selected, and in that state WireCell changes nothing outside clear
        /// mode.
        /// </summary>
        private int _selectedPortIndex = -1;
        private bool _isBlank;
        private bool _isMouseDown;
        private bool _isSupportScreenConfig = true;
        private CabnietData _cabnietSelected;
        private Canvas _curCanvas;
        /// <summary>
        /// This is true only while CurCanvas is non-null. RefreshView and IsMouseDown check it, so
        /// the model keeps its data without a view.
        /// </summary>
        private bool _viewAttached;

        /// <summary>本次鼠标拖动改动了接线，抬起时要刷新带载</summary>
        private bool _portLoadReleasePending;

        /// <summary>键盘接线开始时还有未发出的带载请求，松开时即使没有改动也要重新刷新</summary>
        private bool _portLoadDeferred;

        /// <summary>
        /// This is set when a keyboard step changed a cell, and it decides whether
        /// EndKeyboardWiring refreshes the port load.
        /// </summary>
        private bool _keyboardChanged;
        /// <summary>
        /// This is the last cell a drag touched. WireAt skips it, so repeated move events inside
        /// one cell call WireCell once. It is cleared on press, on release and on leaving the
        /// canvas.
        /// </summary>
        private CabnietData _lastDragCell;
        /// <summary>
        /// These are the grid values when the row or column field gained focus; the lost-focus
        /// checks restore them.
        /// </summary>
        private int _colOnFocus;
        private int _rowOnFocus;

        /// <summary>
        /// Entries are (Col, Row, cloned cabinets). Restore clones them again, so a stored entry is
        /// never changed by later edits.
        /// </summary>
        private readonly Stack<(int Col, int Row, List<CabnietData> Cabinets)> _undo = new Stack<(int, int, List<CabnietData>)>();
        private readonly Stack<(int Col, int Row, List<CabnietData> Cabinets)> _redo = new Stack<(int, int, List<CabnietData>)>();

        /// <summary>上一次记录撤销时的布局</summary>
        private (int Col, int Row, List<CabnietData> Cabinets) _baseline;

        public ScreenConfigMainViewMode()
        {
            // The layout is built before the baseline is taken, so the first edit is compared with
            // this one-cell layout. No drawing happens, since no canvas is attached yet.
            ResizeGrid();
            RecalculatePositions();
            _baseline = Snapshot();
        }

        #region 画布数据

        /// <summary>
        /// 全部格子（行优先）
        /// </summary>
        public ObservableCollection<CabnietData> Cabniets { get; } = new ObservableCollection<CabnietData>();

        /// <summary>
        /// 最近接线或键盘所在的格子；键盘接线从它继续
        /// </summary>
        public CabnietData CabnietSelected
        {
            get => _cabnietSelected;
            set => SetProperty(ref _cabnietSelected, value);
        }

        /// <summary>
        /// 画布上一格的边长
        /// </summary>
        public int GridWidthHeight => 80;

        /// <summary>
        /// The canvas is sized by 80-unit grid cells, not cabinet pixels. For example, 4 columns
        /// give 320 whatever the cabinet widths are.
        /// </summary>
        public double CanvasWidth => Col * GridWidthHeight;

        public double CanvasHeight => Row * GridWidthHeight;

        /// <summary>
        /// 列数（接收卡列数）；改动时增删格子，越界格子上的接线随之去掉
        /// </summary>
        public int Col
        {
            get => _col;
            set
            {
                // Values below 1 are rejected. An unchanged value also returns here, so it records
                // no undo step.
                if (value < 1 || !SetProperty(ref _col, value))
                {
                    return;
                }

                // The grid is resized before CommitEdit, so the recorded snapshot already holds
                // the new cells. Example: going from 3 to 2 columns unplugs and removes the
                // column-2 cells and closes the gaps in their port chains.
                ResizeGrid();
                CommitEdit(true);
            }
        }

        /// <summary>
        /// 行数（接收卡行数）
        /// </summary>
        public int Row
        {
            get => _row;
            set
            {
                if (value < 1 || !SetProperty(ref _row, value))
                {
                    return;
                }

                ResizeGrid();
                CommitEdit(true);
            }
        }

        /// <summary>
        /// 为 true 时下一次给 Width/Height 赋值只是显示所选网口的箱体尺寸，不改箱体；每次赋值后复位为 false
        /// </summary>
        public bool IsClickPort { get; set; }

        /// <summary>
        /// 箱体宽（像素）：新接入的箱体取此宽；用户修改时应用到所选网口的全部箱体
        /// </summary>
        public int Width
        {
            get => _width;
            set
            {
                // The flag is read and then cleared on every assignment, so one IsClickPort = true
                // covers exactly one assignment. The new value is still stored and is used by
                // cabinets wired or added later.
                var apply = !IsClickPort;
                IsClickPort = false;
                if (SetProperty(ref _width, value) && apply)
                {
                    ApplySizeToSelectedPort();
                }
            }
        }

        /// <summary>
        /// 箱体高（像素）
        /// </summary>
        public int Height
        {
            get => _height;
            set
            {
                var apply = !IsClickPort;
                IsClickPort = false;
                if (SetProperty(ref _height, value) && apply)
                {
                    ApplySizeToSelectedPort();
                }
            }
        }

        /// <summary>
        /// 所选网口（从 0 开始），-1 为未选；选中后宽高显示该网口箱体的尺寸
        /// </summary>
        public int SelectedPortIndex
        {
            get => _selectedPortIndex;
            set
            {
                if (SetProperty(ref _selectedPortIndex, value))
                {
                    CabnietSelected = null;
                    // PortIndex is a byte, so -1 matches no cabinet, and the size fields keep
                    // their values when no port is selected.
                    var first = Cabniets.FirstOrDefault(c => c.PortIndex == value);
                    if (first != null)
                    {
                        // The flag is set before each assignment because each setter clears it.
                        // This way showing the port's size does not rewrite the cabinets on that
                        // port.
                        IsClickPort = true;
                        Width = first.Width;
                        IsClickPort = true;
                        Height = first.Height;
                    }

                    SelectedPortIndexChanged?.Invoke(value);
                }

                // The flag is cleared whether or not the value changed, so a true flag never
                // outlives this assignment.
                IsClickPort = false;
            }
        }

        /// <summary>
        /// 所选网口变化时通知（参数为从 0 开始的网口号）
        /// </summary>
        public Action<int> SelectedPortIndexChanged { get; set; }

        /// <summary>
        /// “清除”模式：划过的格子变为空箱体
        /// </summary>
        public bool IsBlank
        {
            get => _isBlank;
            set => SetProperty(ref _isBlank, value);
        }

        public void SetBlank(bool isBlank)
        {
            IsBlank = isBlank;
        }

        public bool IsSupportScreenConfig
        {
            get => _isSupportScreenConfig;
            set => SetProperty(ref _isSupportScreenConfig, value);
        }

        /// <summary>
        /// 设备要求只有一个接收卡（1 × 1）
        /// </summary>
        public bool IsMonitoringNoLedOut { get; set; }

        /// <summary>
        /// 设备支持软分辨率（自动折算），此时不在本地检查单网口宽度
        /// </summary>
        public bool IsSupportAutoDiscount { get; set; }

        /// <summary>
        /// 单网口带载区域的最大宽度（像素），0 为不限
        /// </summary>
        public int SinglePortOverLoad { get; set; }

        /// <summary>
        /// 接线结束时交出当前布局（同一组对象，接收方须自行复制），用于刷新网口带载
        /// </summary>
        public event Action<List<CabnietData>> DrawMouseUp;

        /// <summary>
        /// 重置接线后通知（参数为网口号，-1 为全部网口）
        /// </summary>
        public event Action<int> ResetAction;

        /// <summary>
        /// 重置接线：参数为网口号（从 0 开始）或 -1（全部网口）
        /// </summary>
        public ICommand ResetCommand => new DelegateCommand<object>(obj => Reset(Convert.ToInt32(obj)));

        /// <summary>
        /// 取布局：isCopy 为 true 时返回副本，画布随后的改动不影响它
        /// </summary>
        public List<CabnietData> GetDatas(bool isCopy)
        {
            // With false, the list is new but holds the same cabinet objects, so later field edits
            // on the canvas show through it.
            return isCopy ? Cabniets.Select(Clone).ToList() : Cabniets.ToList();
        }

        /// <summary>
        /// 整屏宽度（像素）：已接线箱体的最右边
        /// </summary>
        public int GetCabinetMaxWidth()
        {
            var wired = Cabniets.Where(IsWired).ToList();
            // Example: wired cabinets at X 0 (width 128) and X 128 (width 256) give 384. No wired
            // cabinet gives 0. Blank and unwired cells do not count.
            return wired.Count == 0 ? 0 : wired.Max(c => c.X + c.Width);
        }

        /// <summary>
        /// 每个网口带载区域的宽度（像素），按网口号排序
        /// </summary>
        public List<int> GetCabinetPortMaxWidth()
        {
            // Each port's span is its rightmost edge minus its leftmost X. Example: port 0 at X 0
            // and X 128, both 128 wide, gives 256 − 0 = 256.
            return Cabniets.Where(IsWired)
                .GroupBy(c => c.PortIndex)
                .OrderBy(g => g.Key)
                .Select(g => g.Max(c => c.X + c.Width) - g.Min(c => (int)c.X))
                .ToList();
        }

        /// <summary>
        /// 整屏分辨率：已接线箱体的最右边与最下边
        /// </summary>
        public void GetScanBoardMaxinfo(out int width, out int height)
        {
            var wired = Cabniets.Where(IsWired).ToList();
            width = wired.Count == 0 ? 0 : wired.Max(c => c.X + c.Width);
            height = wired.Count == 0 ? 0 : wired.Max(c => c.Y + c.Height);
        }

        /// <summary>
        /// 超长屏按网口切分：每个网口的带载区域都不宽于单网口上限时可以下发（未读到上限时不限）
        /// </summary>
        public bool ValidOverlengthScreen()
        {
            // Example: a limit of 300 with port widths [256, 384] gives false; a limit of 0 gives
            // true.
            return SinglePortOverLoad <= 0 || GetCabinetPortMaxWidth().All(w => w <= SinglePortOverLoad);
        }

        /// <summary>
        /// 从设备回读后：Cabniets 已由调用方填好，此处定行列、补齐缺的格子、清撤销并重绘
        /// </summary>
        public void ReadBackDraw(int xCount, int yCount)
        {
            // The fields are written directly, so the setters' ResizeGrid, undo step and
            // DrawMouseUp do not run. Math.Max keeps the grid at least 1 × 1. ResizeGrid then
            // drops supplied cells outside the range and adds missing ones, and the X and Y of
            // supplied cabinets stay as given.
            _col = Math.Max(1, xCount);
            _row = Math.Max(1, yCount);
            RaisePropertyChanged(nameof(Col));
            RaisePropertyChanged(nameof(Row));
            ResizeGrid();
            // Clearing undo makes the read-back layout the baseline, so Undo cannot return to the
            // layout from before the read-back.
            ClearUndo();
            RefreshView(true);
        }

        /// <summary>
        /// 复杂屏不能在画布上显示：画布置为同样行列的空布局
        /// </summary>
        public void ApplyComplexScreenUnsupportedReadback()
        {
            // Clearing first means ResizeGrid recreates every Col × Row cell as unwired, with the
            // current Width and Height.
            Cabniets.Clear();
            CabnietSelected = null;
            ResizeGrid();
            RecalculatePositions();
            ClearUndo();
            RefreshView(true);
        }

        /// <summary>
        /// 按当前接线重算位置并重绘（接线外部改动后调用）
        /// </summary>
        public void DrawAngle()
        {
            // Blank cells count as unwired too, so they also get ConnectIndex -1. This path
            // records no undo step and does not raise DrawMouseUp.
            foreach (var cab in Cabniets.Where(c => !IsWired(c)))
            {
                cab.ConnectIndex = -1;
            }

            RecalculatePositions();
            RefreshView(false);
        }

        #endregion

        #region 接线

        /// <summary>
        /// 把 (col, row) 格接入所选网口（清除模式下置为空箱体）；有改动时返回 true
        /// </summary>
        internal bool WireCell(int col, int row)
        {
            var cab = Cabniets.FirstOrDefault(c => c.ColIndex == col && c.RowIndex == row);
            // Coordinates outside the grid find no cell and change nothing.
            if (cab == null)
            {
                return false;
            }

            if (IsBlank)
            {
                // A cell that is already blank is left alone, so dragging over blanks in clear
                // mode returns false.
                if (cab.PortIndex == BlankPort)
                {
                    return false;
                }

                Unplug(cab);
                cab.PortIndex = BlankPort;
            }
            else
            {
                // Port indexes from 254 up are refused because 254 and 255 are reserved. A cell
                // already on this port keeps its place in the chain.
                if (SelectedPortIndex < 0 || SelectedPortIndex >= BlankPort || cab.PortIndex == SelectedPortIndex)
                {
                    return false;
                }

                // Unplug runs first, so the old chain closes its gap and the cell is not counted
                // in the chain below. Example: port 1 holding indexes 0, 1, 2 gives the new cell
                // 3.
                Unplug(cab);
                var chain = Cabniets.Where(c => c.PortIndex == SelectedPortIndex).ToList();
                cab.PortIndex = (byte)SelectedPortIndex;
                cab.ConnectIndex = (short)(chain.Count == 0 ? 0 : chain.Max(c => c.ConnectIndex) + 1);
                // The cell takes the current Width and Height, not its previous size.
                cab.Width = (ushort)Width;
                cab.Height = (ushort)Height;
            }

            CabnietSelected = cab;
            // This marks a mouse-made change for SetPortLoadPercentOnMouseRelease. Keyboard
            // changes are tracked instead through _keyboardChanged in StepKeyboardWiring.
            if (IsMouseDown)
            {
                _portLoadReleasePending = true;
            }

            // No undo step is taken here; it is recorded at release, so a whole drag becomes one
            // step.
            RecalculatePositions();
            RefreshView(false);
            return true;
        }

        /// <summary>
        /// 鼠标是否按在画布上；按下时接入鼠标下的格子
        /// </summary>
        public bool IsMouseDown
        {
            get => _isMouseDown;
            set
            {
                _isMouseDown = value;
                _lastDragCell = null;
                // The cell under the pointer is wired on press, so a click without moving still
                // wires one cell. The canvas and hit-test cache must be attached for this.
                if (value && _viewAttached)
                {
                    WireAtMouse();
                }
            }
        }

        public void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Both the flag and the physical button are checked, so a stale flag after releasing
            // outside the canvas does not keep wiring.
            if (!IsMouseDown || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            WireAt(e.GetPosition(CurCanvas));
        }

        public void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // 移回画布时同一格重新参与接线
            _lastDragCell = null;
        }

        /// <summary>
        /// 鼠标抬起：本次拖动有改动时记一步撤销
        /// </summary>
        public void UndoMouseUp()
        {
            // CommitUndoStep compares layouts, so a click that changed nothing adds no step.
            CommitUndoStep();
        }

        /// <summary>
        /// 鼠标按下时清掉上一次未处理的“抬起时刷新带载”
        /// </summary>
        public void ResetPortLoadReleaseSchedule()
        {
            _portLoadReleasePending = false;
        }

        /// <summary>
        /// 鼠标抬起：本次拖动改动了接线时刷新带载
        /// </summary>
        public void SetPortLoadPercentOnMouseRelease()
        {
            // The pending flag is cleared before raising, so one release raises DrawMouseUp at
            // most once.
            if (!_portLoadReleasePending)
            {
                return;
            }

            _portLoadReleasePending = false;
            SetPortLoadPercent();
        }

        /// <summary>
        /// 交出当前布局以刷新网口带载
        /// </summary>
        public void SetPortLoadPercent()
        {
            // The live cabinet objects are passed, which is why the event's receiver has to copy
            // them.
            DrawMouseUp?.Invoke(GetDatas(false));
        }

        #endregion

        #region 键盘接线

        /// <summary>
        /// 正在用方向键接线（按下到松开之间）
        /// </summary>
        public bool IsKeyboardWiring { get; private set; }

        /// <summary>
        /// 键盘接线开始时通知
        /// </summary>
        public event Action KeyboardWiringStarted;

        public void BeginKeyboardWiring()
        {
            // Repeated key-down calls are ignored, so auto-repeat does not reset _keyboardChanged
            // in the middle of a session.
            if (IsKeyboardWiring)
            {
                return;
            }

            IsKeyboardWiring = true;
            _keyboardChanged = false;
            KeyboardWiringStarted?.Invoke();
        }

        /// <summary>
        /// 松开方向键：记一步撤销，有改动（或开始时有未发出的带载请求）时刷新带载
        /// </summary>
        public void EndKeyboardWiring()
        {
            if (!IsKeyboardWiring)
            {
                return;
            }

            IsKeyboardWiring = false;
            // The undo step is committed before the refresh, so all keyboard moves since
            // BeginKeyboardWiring form one step.
            CommitUndoStep();
            var refresh = _keyboardChanged || _portLoadDeferred;
            _keyboardChanged = false;
            _portLoadDeferred = false;
            if (refresh)
            {
                SetPortLoadPercent();
            }
        }

        /// <summary>
        /// 中止键盘接线：已接的线保留并记撤销，但不刷新带载
        /// </summary>
        public void CancelKeyboardWiring()
        {
            var wasWiring = IsKeyboardWiring;
            IsKeyboardWiring = false;
            _keyboardChanged = false;
            _portLoadDeferred = false;
            // The undo step is committed only if a session was running, so a stray cancel records
            // nothing.
            if (wasWiring)
            {
                CommitUndoStep();
            }
        }

        /// <summary>
        /// 键盘接线开始时还有排队的带载请求：松开方向键后再刷新
        /// </summary>
        public void DeferPortLoadUntilKeyboardRelease()
        {
            _portLoadDeferred = true;
        }

        /// <summary>
        /// 按一次方向键：向该方向移一格并接线（清除模式下置空）
        /// </summary>
        public void SetBlankWithKey(Key key)
        {
            // Keys other than the four arrows are ignored.
            switch (key)
            {
                case Key.Up:
                    StepKeyboardWiring(0, -1);
                    break;
                case Key.Down:
                    StepKeyboardWiring(0, 1);
                    break;
                case Key.Left:
                    StepKeyboardWiring(-1, 0);
                    break;
                case Key.Right:
                    StepKeyboardWiring(1, 0);
                    break;
            }
        }

        /// <summary>
        /// 从 CabnietSelected（没有时为所选网口的最后一个箱体）向 (dx, dy) 移一格；
        /// 都没有时这一次只落在第一个可接的格子上（接线时为第一个未接线的格子，清除时为第一个非空箱体）
        /// </summary>
        internal void StepKeyboardWiring(int dx, int dy)
        {
            if (!IsKeyboardWiring)
            {
                return;
            }

            // The SelectedPortIndex setter clears CabnietSelected, so after a port is picked, keys
            // continue from that port's cabinet with the highest ConnectIndex.
            var from = CabnietSelected ?? Cabniets.Where(c => c.PortIndex == SelectedPortIndex).OrderBy(c => c.ConnectIndex).LastOrDefault();
            if (from == null)
            {
                // Cells are in row-major order, so the start is the top-left-most candidate. In
                // wiring mode with no port selected, WireCell refuses and nothing changes.
                var start = Cabniets.FirstOrDefault(c => IsBlank ? c.PortIndex != BlankPort : c.PortIndex == NoPort);
                if (start != null && WireCell(start.ColIndex, start.RowIndex))
                {
                    _keyboardChanged = true;
                }

                return;
            }

            var col = from.ColIndex + dx;
            var row = from.RowIndex + dy;
            // A step off the grid does nothing, and the cursor stays on its cell.
            if (col < 0 || row < 0 || col >= Col || row >= Row)
            {
                return;
            }

            if (WireCell(col, row))
            {
                _keyboardChanged = true;
            }
            else
            {
                // When WireCell refuses, for example because the cell is already on this port or
                // already blank, the cursor still moves, so arrows can travel across such cells.
                CabnietSelected = Cabniets.FirstOrDefault(c => c.ColIndex == col && c.RowIndex == row);
            }
        }

        #endregion

        #region 撤销 / 重做

        public void ClearUndo()
        {
            _undo.Clear();
            _redo.Clear();
            // The baseline is reset to the current layout, so the next edit is compared with it.
            _baseline = Snapshot();
        }

        public void Undo()
        {
            // Any unrecorded change is committed first, so Undo reverts it rather than the step
            // before it.
            CommitUndoStep();
            if (_undo.Count == 0)
            {
                return;
            }

            // After the commit, the baseline equals the current layout, which is saved for Redo.
            _redo.Push(_baseline);
            Restore(_undo.Pop());
        }

        public void Redo()
        {
            // If the commit recorded a new step, it also emptied the redo stack, so there is
            // nothing left to redo.
            if (CommitUndoStep() || _redo.Count == 0)
            {
                return;
            }

            _undo.Push(_baseline);
            Restore(_redo.Pop());
        }

        /// <summary>
        /// 布局与上次记录不同时记一步撤销（清空重做）；记了返回 true
        /// </summary>
        private bool CommitUndoStep()
        {
            if (SameLayout(_baseline, Snapshot()))
            {
                return false;
            }

            _undo.Push(_baseline);
            _redo.Clear();
            _baseline = Snapshot();
            return true;
        }

        private void Restore((int Col, int Row, List<CabnietData> Cabinets) state)
        {
            // The fields are set directly, which avoids the setters' resize and extra undo step.
            // Positions are not recalculated because the snapshot already carries them.
            // SetPortLoadPercent below raises DrawMouseUp for the restored wiring.
            _col = state.Col;
            _row = state.Row;
            RaisePropertyChanged(nameof(Col));
            RaisePropertyChanged(nameof(Row));
            Cabniets.Clear();
            foreach (var cab in state.Cabinets)
            {
                Cabniets.Add(Clone(cab));
            }

            CabnietSelected = null;
            _baseline = Snapshot();
            RefreshView(true);
            SetPortLoadPercent();
        }

        private (int Col, int Row, List<CabnietData> Cabinets) Snapshot()
        {
            return (Col, Row, Cabniets.Select(Clone).ToList());
        }

        private static bool SameLayout((int Col, int Row, List<CabnietData> Cabinets) a, (int Col, int Row, List<CabnietData> Cabinets) b)
        {
            // Cabinets are compared by index, which relies on the row-major order ResizeGrid
            // keeps. LocationX/Y and XInPort/YInPort are left out because RecalculatePositions
            // derives them from the fields that are compared.
            if (a.Col != b.Col || a.Row != b.Row || a.Cabinets.Count != b.Cabinets.Count)
            {
                return false;
            }

            for (var i = 0; i < a.Cabinets.Count; i++)
            {
                CabnietData x = a.Cabinets[i], y = b.Cabinets[i];
                if (x.ColIndex != y.ColIndex || x.RowIndex != y.RowIndex || x.PortIndex != y.PortIndex || x.ConnectIndex != y.ConnectIndex ||
                    x.Width != y.Width || x.Height != y.Height || x.X != y.X || x.Y != y.Y)
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region 接收卡行列输入（只允许 1 × 1 的设备）

        public void NotifyReceiverGridColGotFocus()
        {
            _colOnFocus = Col;
        }

        public void NotifyReceiverGridRowGotFocus()
        {
            _rowOnFocus = Row;
        }

        /// <summary>
        /// 只允许 1 × 1 的设备：列数改成 1 以外时提示并改回
        /// </summary>
        public void ApplyReceiverGridColLostFocus()
        {
            // Example: a column count of 1 on focus, typed to 3, shows the tip and goes back to 1.
            // Leaving at the value the field had on focus shows nothing.
            if (Col != 1 && Col != _colOnFocus)
            {
                ShowNoLedOutTip();
                // The revert goes through the setter, so the grid is resized, redrawn, recorded as
                // an undo step and sent out through DrawMouseUp.
                Col = _colOnFocus;
            }
        }

        public void ApplyReceiverGridRowLostFocus()
        {
            if (Row != 1 && Row != _rowOnFocus)
            {
                ShowNoLedOutTip();
                Row = _rowOnFocus;
            }
        }

        #endregion

        #region 内部

        /// <summary>
        /// Port 255 (no port) and port 254 (blank) are the only values that do not count as wired.
        /// </summary>
        private static bool IsWired(CabnietData cab) => cab.PortIndex != NoPort && cab.PortIndex != BlankPort;

        private static CabnietData Clone(CabnietData cab)
        {
            var copy = new CabnietData();
            cab.CopyTo(copy);
            return copy;
        }

        /// <summary>
        /// 把箱体从所在网口拿下，同网口后面的箱体序号前移
        /// </summary>
        private void Unplug(CabnietData cab)
        {
            if (IsWired(cab))
            {
                // Example: a port with indexes 0, 1, 2, 3 that loses index 1 renumbers 2→1 and
                // 3→2. A blank or unwired cell is just reset.
                foreach (var other in Cabniets.Where(c => c != cab && c.PortIndex == cab.PortIndex && c.ConnectIndex > cab.ConnectIndex))
                {
                    other.ConnectIndex--;
                }
            }

            cab.PortIndex = NoPort;
            cab.ConnectIndex = -1;
        }

        /// <summary>
        /// 去掉行列以外的格子（先拿下接线），补齐缺的格子（未接线，取当前宽高），按行优先排列
        /// </summary>
        private void ResizeGrid()
        {
            // ToList is needed so Cabniets can be changed inside the loop. Unplugging before
            // removal renumbers the cabinets that stay on the port.
            foreach (var cab in Cabniets.Where(c => c.ColIndex >= Col || c.RowIndex >= Row).ToList())
            {
                Unplug(cab);
                Cabniets.Remove(cab);
            }

            var cells = Cabniets.ToList();
            for (var row = 0; row < Row; row++)
            {
                for (var col = 0; col < Col; col++)
                {
                    // Existing cells keep their wiring and size; only missing cells are created.
                    if (!cells.Any(c => c.ColIndex == col && c.RowIndex == row))
                    {
                        cells.Add(new CabnietData
                        {
                            ColIndex = col,
                            RowIndex = row,
                            LocationX = col * GridWidthHeight,
                            LocationY = row * GridWidthHeight,
                            PortIndex = NoPort,
                            ConnectIndex = -1,
                            Width = (ushort)Width,
                            Height = (ushort)Height,
                        });
                    }
                }
            }

            // The collection is rebuilt in row-major order, so a cell's index is row × Col + col.
            // Example: with 3 columns, cell (1, 2) is at index 7.
            Cabniets.Clear();
            foreach (var cab in cells.OrderBy(c => c.RowIndex).ThenBy(c => c.ColIndex))
            {
                Cabniets.Add(cab);
            }
        }

        /// <summary>
        /// 格子位置 = 行列 × 格宽；像素位置 X 为同行左侧箱体宽度之和，Y 为同列上方箱体高度之和；
        /// XInPort/YInPort 为相对所属网口带载区域左上角的位置
        /// </summary>
        private void RecalculatePositions()
        {
            // X adds up the widths of the cells to the left in the same row, unwired ones
            // included. Example: widths 128, 256, 128 give X 0, 128 and 384.
            foreach (var rowCells in Cabniets.GroupBy(c => c.RowIndex))
            {
                var x = 0;
                foreach (var cab in rowCells.OrderBy(c => c.ColIndex))
                {
                    cab.LocationX = cab.ColIndex * GridWidthHeight;
                    cab.X = (ushort)x;
                    x += cab.Width;
                }
            }

            // Y adds up the heights of the cells above in the same column.
            foreach (var colCells in Cabniets.GroupBy(c => c.ColIndex))
            {
                var y = 0;
                foreach (var cab in colCells.OrderBy(c => c.RowIndex))
                {
                    cab.LocationY = cab.RowIndex * GridWidthHeight;
                    cab.Y = (ushort)y;
                    y += cab.Height;
                }
            }

            foreach (var cab in Cabniets.Where(c => !IsWired(c)))
            {
                cab.XInPort = 0;
                cab.YInPort = 0;
            }

            // Example: a port whose cabinets sit at X 128 and X 256 gets XInPort 0 and 128.
            foreach (var port in Cabniets.Where(IsWired).GroupBy(c => c.PortIndex))
            {
                var left = port.Min(c => c.X);
                var top = port.Min(c => c.Y);
                foreach (var cab in port)
                {
                    cab.XInPort = (ushort)(cab.X - left);
                    cab.YInPort = (ushort)(cab.Y - top);
                }
            }
        }

        /// <summary>
        /// 行列或宽高改动后：重算、重绘、记撤销、刷新带载
        /// </summary>
        private void CommitEdit(bool colRowChanged)
        {
            // Positions are recalculated before the snapshot, so undo compares the finished
            // layout.
            RecalculatePositions();
            RefreshView(colRowChanged);
            CommitUndoStep();
            SetPortLoadPercent();
        }

        private void ApplySizeToSelectedPort()
        {
            // A port with no cabinets keeps the new size value only, and records no undo step.
            var cabs = Cabniets.Where(c => IsWired(c) && c.PortIndex == SelectedPortIndex).ToList();
            if (cabs.Count == 0)
            {
                return;
            }

            foreach (var cab in cabs)
            {
                cab.Width = (ushort)Width;
                cab.Height = (ushort)Height;
            }

            CommitEdit(false);
        }

        /// <summary>
        /// 重置接线：port 为 -1 时全部格子，否则该网口的箱体，变为未接线
        /// </summary>
        private void Reset(int port)
        {
            // With -1, blank cells are reset too; otherwise only the given port's wired cells are.
            // No renumbering is needed because the whole port is cleared.
            foreach (var cab in Cabniets.Where(c => port == -1 || (IsWired(c) && c.PortIndex == port)))
            {
                cab.PortIndex = NoPort;
                cab.ConnectIndex = -1;
            }

            CabnietSelected = null;
            // CommitEdit runs before ResetAction, so listeners see a layout that is already
            // recorded and sent.
            CommitEdit(false);
            ResetAction?.Invoke(port);
        }

        #endregion

        #region 视图（画布、标尺、缩放）

        public StackPanel StackLeft { get; set; }

        public StackPanel StackTop { get; set; }

        public ScaleTransform MainScaleTransform { get; set; }

        public ControlPositionCache PositionCache { get; set; }

        /// <summary>
        /// 行列变化后让视图重新适配缩放（参数为缩放上限）
        /// </summary>
        public Action<double> ColRowChangedAction { get; set; }

        public Canvas CurCanvas
        {
            get => _curCanvas;
            set
            {
                _curCanvas = value;
                // Setting null detaches the view, and later edits then skip drawing.
                _viewAttached = value != null;
                RefreshView(false);
            }
        }

        private void RefreshView(bool colRowChanged)
        {
            if (!_viewAttached)
            {
                return;
            }

            // Redraw creates WPF elements, so it runs at once on the UI thread and is posted there
            // from any other thread.
            if (UiDispatcherProvider.IsOnUiThread())
            {
                Redraw(colRowChanged);
                return;
            }

            UiDispatcherProvider.Post(() => Redraw(colRowChanged), UiDispatchPriority.Normal);
        }

        /// <summary>
        /// 画格子（接线的按网口着色并标“网口-序号”）、每个网口的连线，以及两侧标尺
        /// </summary>
        private void Redraw(bool colRowChanged)
        {
            var canvas = CurCanvas;
            if (canvas == null)
            {
                return;
            }

            // The eight colours repeat by PortIndex % 8. Example: port 9 uses index 1, SeaGreen.
            Brush[] portBrushes =
            {
                Brushes.SteelBlue, Brushes.SeaGreen, Brushes.DarkOrange, Brushes.MediumPurple,
                Brushes.IndianRed, Brushes.Teal, Brushes.Goldenrod, Brushes.SlateBlue,
            };
            canvas.Children.Clear();
            canvas.Width = CanvasWidth;
            canvas.Height = CanvasHeight;
            var cabinets = Cabniets.ToList();
            foreach (var cab in cabinets)
            {
                // Every border is 80 × 80 whatever the cabinet's pixel size. Tag lets WireAt find
                // the cabinet. The explicit Width lets the position cache size the border before
                // layout.
                var border = new Border
                {
                    Width = GridWidthHeight,
                    Height = GridWidthHeight,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Background = cab.PortIndex == BlankPort ? Brushes.Transparent : IsWired(cab) ? portBrushes[cab.PortIndex % portBrushes.Length] : Brushes.DimGray,
                    Tag = cab,
                };
                if (IsWired(cab))
                {
                    // The label is 1-based. Example: port 0 with ConnectIndex 2 shows "1-3".
                    border.Child = new TextBlock
                    {
                        Text = $"{cab.PortIndex + 1}-{cab.ConnectIndex + 1}",
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                }

                Canvas.SetLeft(border, cab.LocationX);
                Canvas.SetTop(border, cab.LocationY);
                canvas.Children.Add(border);
            }

            foreach (var port in cabinets.Where(IsWired).GroupBy(c => c.PortIndex))
            {
                // The line is not hit-testable, so the cache skips it and hits land on the borders
                // beneath.
                var line = new Polyline { Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };
                foreach (var cab in port.OrderBy(c => c.ConnectIndex))
                {
                    // Points go through cell centres, LocationX + 40, in ConnectIndex order.
                    line.Points.Add(new Point(cab.LocationX + GridWidthHeight / 2.0, cab.LocationY + GridWidthHeight / 2.0));
                }

                canvas.Children.Add(line);
            }

            // The cache is rebuilt after all children are added, so hit tests see the new borders.
            PositionCache?.UpdateAllPositions();

            // Ruler cells are sized by the current ScaleX, which is 1 when no transform is set.
            // ColRowChangedAction receives this same value.
            var scale = MainScaleTransform?.ScaleX ?? 1;
            // Rulers are rebuilt only when their count differs from the row or column count.
            if (StackLeft != null && StackLeft.Children.Count != Row)
            {
                StackLeft.Children.Clear();
                for (var i = 0; i < Row; i++)
                {
                    StackLeft.Children.Add(new LeftHeadControl { Width = 26, Height = GridWidthHeight * scale });
                }
            }

            if (StackTop != null && StackTop.Children.Count != Col)
            {
                StackTop.Children.Clear();
                for (var i = 0; i < Col; i++)
                {
                    StackTop.Children.Add(new TopHeadControl { Height = 26, Width = GridWidthHeight * scale });
                }
            }

            if (colRowChanged)
            {
                ColRowChangedAction?.Invoke(scale);
            }
        }

        private void WireAtMouse()
        {
            if (CurCanvas != null)
            {
                WireAt(Mouse.GetPosition(CurCanvas));
            }
        }

        private void WireAt(Point point)
        {
            // A hit on anything that is not a cabinet border gives a null Tag and is ignored.
            var cab = PositionCache?.HitTest(point)?.Tag as CabnietData;
            if (cab == null || cab == _lastDragCell)
            {
                return;
            }

            _lastDragCell = cab;
            WireCell(cab.ColIndex, cab.RowIndex);
        }

        /// <summary>
        /// 单网口带载区域超宽
        /// </summary>
        public void ShowPortOverload()
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfigOverLoad3"), ResultType.Error);
        }

        private void ShowNoLedOutTip()
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfig_NoLedOutReceiverCardCountError"), ResultType.Error);
        }

        #endregion
    }
}
