/*
 * Keeps the program's canvas resolution in step with the selected device and edits the border of
 * the selected container. CheckResolutionIsAdaptive decides whether the mismatch tip is shown, and
 * device resolution messages re-run it for the current device. ChangeResolution copies the device
 * size into the program, rescales every container through UpdateXYWH and SetXYWH, saves, and then
 * reloads the scene and refreshes the device relation. Each border property writes its value into
 * ContainerSelected.Border and into that container's live preview, then calls SaveData(true).
 * SetPropertyBorderType switches border kinds by assigning the style selections, and their setters
 * cascade into SetBorderStyle or SetPatternBorder.
 */
using Base.MessageCenter;
using BLL.Program;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Models;
using Brireria.BLL.Cloud.Template;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.qt;
using Config.Messages;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>节目数据是否需要显示“当前节目分辨率与设备不一致”的提示条。</summary>
        public void CheckResolutionIsAdaptive(DeviceModel deviceModel, PlayListData playListData = null)
        {
            // Falls back to PlayListModel when no program is passed, so a caller can check program
            // data that has not yet become the current model.
            PlayListData checkPlayList = playListData ?? PlayListModel;
            NLogHelper.LogDebug(LogModuleType.Plc, $"分辨率闪烁: 开始检查分辨率，DeviceModel={(deviceModel != null ? $"{deviceModel.Sn}({deviceModel.Width}x{deviceModel.Height})" : "null")}，使用的节目数据={(checkPlayList != null ? $"{checkPlayList.Uuid}({checkPlayList.Width}x{checkPlayList.Height})" : "null")}，传入的playListData={(playListData != null ? $"{playListData.Uuid}({playListData.Width}x{playListData.Height})" : "null")}，当前PlayListModel={(PlayListModel != null ? $"{PlayListModel.Uuid}({PlayListModel.Width}x{PlayListModel.Height})" : "null")}");
            // With no device or no program, IsShowResolutionTip keeps its previous value rather
            // than being cleared.
            if (deviceModel == null || checkPlayList == null)
            {
                NLogHelper.LogDebug(LogModuleType.Plc, $"分辨率闪烁: CheckResolutionIsAdaptive DeviceModel or playList is null，DeviceModel={deviceModel != null}，playList={checkPlayList != null}");
                return;
            }

            // Width and height are compared exactly, so a swapped orientation counts as a
            // mismatch: a 1920x1080 device with a 1080x1920 program gives true.
            var resolutionMismatch = deviceModel.Width != checkPlayList.Width || deviceModel.Height != checkPlayList.Height;
            // A real mismatch still hides the tip unless ImportTaskStatus is 0.
            var canShow = resolutionMismatch && checkPlayList.ImportTaskStatus == 0;

            NLogHelper.LogDebug(LogModuleType.Plc, $"分辨率闪烁: CheckResolutionIsAdaptive 结果 resolutionMismatch={resolutionMismatch}(设备:{deviceModel.Width}x{deviceModel.Height}，节目:{checkPlayList.Width}x{checkPlayList.Height})，ImportTaskStatus={checkPlayList.ImportTaskStatus}，canShow={canShow}");
            CanvasBlankDiagLog.Info(LogModuleType.Plc,
                $"CheckResolution result mismatch={resolutionMismatch} canShow={canShow} " +
                $"device={deviceModel.Sn} {deviceModel.Width}x{deviceModel.Height} playList={checkPlayList.Uuid} {checkPlayList.Width}x{checkPlayList.Height} " +
                $"currentPlayList={PlayListModel?.Uuid ?? "-"} argPlayList={(playListData != null ? playListData.Uuid : "null")}");

            // Assigned on every completed check, so a later check after sizes match (for example
            // after ChangeResolution) hides the tip again.
            IsShowResolutionTip = canShow;
            NLogHelper.LogDebug(LogModuleType.Plc, $"分辨率闪烁: 分辨率检查完成，IsShowResolutionTip={IsShowResolutionTip}");
        }

        /// <summary>
        /// 收到当前画布设备的分辨率变更消息后刷新提示条。
        /// </summary>
        private void OnDeviceScreenResolutionChanged(object sender, MessageEventArgs message)
        {
            // Messages whose payload is not a DeviceResolutionChangedMessage are ignored.
            if (message.Data is not DeviceResolutionChangedMessage msg) return;
            NLogHelper.LogDebug(LogModuleType.Plc, $"分辨率提示刷新: 收到设备分辨率变更消息 sn={msg.Sn} size={msg.Width}x{msg.Height} 当前设备={_deviceModel?.Sn ?? "null"}");
            if (_deviceModel == null || PlayListModel == null) return;
            // Serial numbers are compared ordinally, so resolution changes on other devices leave
            // the tip untouched.
            if (!string.Equals(_deviceModel.Sn, msg.Sn, StringComparison.Ordinal)) return;
            NLogHelper.LogDebug(LogModuleType.Plc, $"分辨率提示刷新: 命中当前设备，执行 CheckResolutionIsAdaptive sn={_deviceModel.Sn}");
            CheckResolutionIsAdaptive(_deviceModel, PlayListModel);
        }

        /// <summary>
        /// 关闭按钮：隐藏本次会话的适配提示（与 <see cref="IsShowResolutionTip"/> 一致）。
        /// </summary>
        public ICommand CloseResolutionTip => new DelegateCommand<object>(res =>
        {
            NLogHelper.LogDebug(LogModuleType.Plc, $"分辨率闪烁: 用户关闭分辨率提示，PlayListModel={(PlayListModel == null ? "null" : PlayListModel.Uuid ?? "")}");
            // Only hides the tip and leaves the program size unchanged; the next
            // CheckResolutionIsAdaptive call can show it again.
            IsShowResolutionTip = false;
        }, arg => true);

        /// <summary>
        /// Raised by ChangeResolution only after UpdatePlayList succeeds, and carries the resized
        /// PlayListModel.
        /// </summary>
        public event Action<PlayListData> ProgramChanged;
        /// <summary>
        /// 更改分辨率
        /// </summary>
        public ICommand ChangeResolution => new DelegateCommand<object>(res =>
        {
            /* 用户点击「适配」：将当前节目宽高改为设备当前宽高，再按比例缩放画布内各容器坐标与尺寸 */
            IsShowResolutionTip = false;

            // The tip is already hidden before this check, so clicking the button dismisses it
            // even when nothing can be adapted.
            if (DeviceModel == null || PlayListModel == null)
            {
                NLogHelper.LogInfo(LogModuleType.Plc, "ChangeResolution DeviceModel or PlayListModel is null");
                return;
            }

            // The rounded size is captured before resizing so the orientation before and after the
            // change can be compared once the reload finishes.
            var beforeW = (int)Math.Round(PlayListModel.Width);
            var beforeH = (int)Math.Round(PlayListModel.Height);
            var orientationBefore = TemplateOrientationResolver.Resolve(beforeW, beforeH);

            // Ratios are new size over old size. For example, a 1920x1080 program adapted to a
            // 1280x720 device gives 2/3 on both axes, so a container at x=960 moves to x=640.
            var offsecth = DeviceModel.Height / PlayListModel.Height;
            var offsetw = DeviceModel.Width / PlayListModel.Width;
            // The program size must be updated before UpdateXYWH, because SetXYWH reads
            // playListData.Height and Width as the new screen size.
            PlayListModel.Height = DeviceModel.Height;
            PlayListModel.Width = DeviceModel.Width;

            NLogHelper.LogInfo(LogModuleType.Plc, $"DeviceModel.Height={DeviceModel.Height},DeviceModel.Width={DeviceModel.Width} ");

            UpdateXYWH(PlayListModel, offsetw, offsecth);
            var reflectLayoutLogPrefix = $"ChangeResolution Uuid={PlayListModel.Uuid} 目标分辨率={PlayListModel.Width}x{PlayListModel.Height} 设备={DeviceModel.Width}x{DeviceModel.Height}";
            NLogHelper.LogInfo(LogModuleType.Plc, $"{reflectLayoutLogPrefix} | 步骤1 UpdateXYWH 后内存分辨率={PlayListModel.Width}x{PlayListModel.Height}");

            // The save result gates ProgramChanged, the tracking record, the LoadParams reload and
            // the orientation check below.
            var updateSaved = UpdatePlayList();
            NLogHelper.LogInfo(LogModuleType.Plc, $"{reflectLayoutLogPrefix} | 步骤2 UpdatePlayList 结果={(updateSaved ? "成功" : "失败")} 当前内存分辨率={PlayListModel?.Width}x{PlayListModel?.Height}");
            if (!updateSaved)
            {
                NLogHelper.LogInfo(LogModuleType.Plc, "实时更新节目数据失败");
            }
            else
            {
                ProgramChanged?.Invoke(PlayListModel);
            }

            if (updateSaved)
            {
                TrackMediaEdit(MediaTypeManagerOperationType.PlayListSize, "", $"{PlayListModel.Width}x{PlayListModel.Height}");
                NLogHelper.LogInfo(LogModuleType.Plc, $"{reflectLayoutLogPrefix} | 步骤3 调用 LoadParams(index={_selectSceneIndex})（库已为新分辨率后再合并）");
                // Reloads the scene that was selected before the resize, so the canvas is rebuilt
                // at the new size.
                LoadParams(PlayListModel, _selectSceneIndex);
                NLogHelper.LogInfo(LogModuleType.Plc, $"{reflectLayoutLogPrefix} | 步骤4 收尾前内存分辨率={PlayListModel?.Width}x{PlayListModel?.Height}");
                var pw = (int)Math.Round(PlayListModel.Width);
                var ph = (int)Math.Round(PlayListModel.Height);
                var orientationAfter = TemplateOrientationResolver.Resolve(pw, ph);
                // The orientation strings are compared ordinally; PlayListContextChanged is raised
                // only when Resolve returns a different value for the new size.
                if (!string.Equals(orientationBefore, orientationAfter, StringComparison.Ordinal))
                {
                    NLogHelper.LogInfo(LogModuleType.Plc, $"{reflectLayoutLogPrefix} | 模版列表：方/横/竖变化 {orientationBefore}→{orientationAfter}，通知 PlayListContextChanged");
                    RaisePlayListContextChanged();
                }
            }
            else
            {
                NLogHelper.LogWarn(LogModuleType.Plc, reflectLayoutLogPrefix + " | 步骤3 跳过 LoadParams：保存失败时合并库数据会用旧分辨率覆盖当前内存");
            }

            // The device relation is updated whether or not the save succeeded. The
            // related-program list is cleared first, then this program is moved to the top.
            if (PlayListModel != null)
            {
                NLogHelper.LogInfo(LogModuleType.Plc, "修改节目分辨率，更新关联关系Sn=" + DeviceModel.Sn + ",Uuid=" + PlayListModel.Uuid);
                ClearRelatedProgramsAction?.Invoke();
                TopSelectedRelatedProgramAction?.Invoke(PlayListModel.Uuid);

                NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(DeviceModel.Sn, PlayListModel.Uuid);
            }
        }, arg => true);

        /// <summary>
        /// Walks every scene, every container in each scene, and every widget in each container,
        /// iterating over ToList snapshots. Real-time media widgets take the container's new height
        /// and recompute their visibility.
        /// </summary>
        private static void UpdateXYWH(PlayListData playListData, double offsetw, double offseth)
        {
            foreach (var scene in playListData.SceneItems.ToList())
            {
                foreach (var container in scene.Page.WidgetContainers.ToList())
                {
                    SetXYWH(container.Layout, offsetw, offseth, playListData.Height, playListData.Width);
                    foreach (var widget in container.Contents.Widgets.ToList())
                    {
                        if (widget.Metadata is RealTimeMediaInfo realTimeMediaInfo)
                        {
                            // Runs after SetXYWH, so container.Layout.height already holds the
                            // scaled height, which is rounded to an int here.
                            realTimeMediaInfo._height = Convert.ToInt32(container.Layout.height);
                            realTimeMediaInfo.CalcRTVisible();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the new screen size, computes the position and size limits from the old x, y,
        /// width and height times the ratios, then writes the scaled values. Convert.ToInt32 rounds
        /// halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private static void SetXYWH(Layout layout, double offsetw, double offseth, double height, double width)
        {
            layout.screenHeight = height;
            layout.screenWidth = width;
            // These limits are derived from the layout's x, y, width and height as rescaled for
            // Setxyzwh, and they use the new screen size.
            layout.XMax = Convert.ToInt32(Math.Ceiling(layout.screenWidth - Convert.ToInt32(Convert.ToDouble(layout.width) * offsetw)));
            // XMax and YMax are the largest offsets that keep the scaled box on screen. For
            // example, with a screen width of 1280 and a width of 960 scaled by 2/3 to 640, XMax
            // is 1280 - 640 = 640. WMax and HMax are the space left after the scaled x or y.
            layout.YMax = Convert.ToInt32(Math.Ceiling(layout.screenHeight - Convert.ToInt32(Convert.ToDouble(layout.height) * offseth)));
            layout.WMax = Convert.ToInt32(Math.Ceiling(layout.screenWidth - Convert.ToInt32(Convert.ToDouble(layout.x) * offsetw)));
            layout.HMax = Convert.ToInt32(Math.Ceiling(layout.screenHeight - Convert.ToInt32(Convert.ToDouble(layout.y) * offseth)));
            // The values passed to Setxyzwh are rounded integers written as strings. Any
            // current-culture decimal separator is replaced with "." so the text stays
            // culture-independent.
            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            layout.Setxyzwh(
                Convert.ToInt32(Convert.ToDouble(layout.x) * offsetw).ToString().Replace(separator, "."),
                Convert.ToInt32(Convert.ToDouble(layout.y) * offseth).ToString().Replace(separator, "."),
                Convert.ToInt32(Convert.ToDouble(layout.width) * offsetw).ToString().Replace(separator, "."),
                Convert.ToInt32(Convert.ToDouble(layout.height) * offseth).ToString().Replace(separator, "."));
        }

        /// <summary>
        /// SetFirstColor runs only when SetProperty reports a real change, which writes the border
        /// background color and saves; assigning the same value again does nothing.
        /// </summary>
        public string FirstBColor
        {
            get => _firstBColor;
            set
            {
                if (SetProperty(ref _firstBColor, value, true))
                {
                    this.SetFirstColor(value);
                }
            }
        }


        /// <summary>
        /// Same pattern as FirstBColor, but SetSecondColor writes the foreground color.
        /// </summary>
        public string SecondBColor
        {
            get => _secondBColor;
            set
            {
                if (SetProperty(ref _secondBColor, value, true))
                {
                    this.SetSecondColor(value);
                }
            }
        }

        public ObservableCollection<MemberValue> BorderTypes
        {
            get => _borderTypes;
            set => SetProperty(ref _borderTypes, value, true);
        }

        /// <summary>
        /// The setter re-applies the border type whenever a non-null value is assigned, even an
        /// unchanged one; a null value only updates the field.
        /// </summary>
        public MemberValue BorderTypeSelected
        {
            get => _borderTypeSelected;
            set
            {
                SetProperty(ref _borderTypeSelected, value, true);
                if (value != null)
                {
                    this.SetPropertyBorderType(value);
                }
            }
        }
        public ObservableCollection<MemberValue> BorderStyles
        {
            get => _borderStyles;
            set => SetProperty(ref _borderStyles, value, true);
        }


        /// <summary>
        /// The setter calls SetBorderStyle on every assignment, even an unchanged one;
        /// SetBorderStyle ignores null.
        /// </summary>
        public MemberValue BorderStylesSelected
        {
            get => _borderStylesSelected;
            set
            {
                SetProperty(ref _borderStylesSelected, value, true);
                this.SetBorderStyle(value);
            }
        }

        public ObservableCollection<MemberValue> PatternStyles
        {
            get => _patternStyles;
            set => SetProperty(ref _patternStyles, value, true);
        }


        /// <summary>
        /// The setter calls SetPatternBorder on every assignment, and SetPatternBorder ignores
        /// null. SetPropertyBorderType relies on this to apply the first pattern when switching to
        /// a static border.
        /// </summary>
        public MemberValue PatternStylesSelected
        {
            get => _patternStylesSelected;
            set
            {
                SetProperty(ref _patternStylesSelected, value, true);
                this.SetPatternBorder(value);
            }
        }

        public bool IsClockWise
        {
            get => _isClockWise;
            set
            {
                SetProperty(ref _isClockWise, value, true);
            }
        }

        public bool IsAntiClockWise
        {
            get => _isAntiClockWise;
            set    
            {
                SetProperty(ref _isAntiClockWise, value, true);
            }
        }

        /// <summary>
        /// Set by SetPropertyBorderType: false for no border, true for dynamic and static borders.
        /// </summary>
        public bool IsHasBorder
        {
            get => _isHasBorder;
            set
            {
                SetProperty(ref _isHasBorder, value, true);
            }
        }

        /// <summary>
        /// True only for a dynamic border; false for no border and for a static border.
        /// </summary>
        public bool IsHasBorderColor
        {
            get => _isHasBorderColor;
            set
            {
                SetProperty(ref _isHasBorderColor, value, true);
            }
        }

        /// <summary>
        /// Applied only on change. SetBorderScrollSpeed rounds the value to an int for the model
        /// and the preview.
        /// </summary>
        public double BorderScrollSpeed
        {
            get => _borderScrollSpeed;
            set
            {
                if (SetProperty(ref _borderScrollSpeed, value, true))
                {
                    this.SetBorderScrollSpeed(value);
                }
            }
        }

        /// <summary>
        /// Applied only on change. SetBorderWidth rounds the value and clamps the preview to at
        /// least 1.
        /// </summary>
        public double BorderWidth
        {
            get => _borderWidth;
            set
            {
                if (SetProperty(ref _borderWidth, value, true))
                {
                    this.SetBorderWidth(value);
                }
            }
        }


        /// <summary>
        /// 设置滚动边框的移动方向
        /// </summary>
        public ICommand BorderMoveTypeChangeCommand => new DelegateCommand<object>(this.OnBorderMoveTypeChange, arg => true);
        /// <summary>
        /// "0" selects RightToLeft and preview direction 0; any other string selects LeftToRight
        /// and direction 1. Non-string parameters are ignored.
        /// </summary>
        private void OnBorderMoveTypeChange(object obj)
        {
            if (obj is string param)
            {
                // The preview is looked up by the selected container's Uuid. Without a preview,
                // none of the Set methods in this file change the model or save.
                var preview = PreviewManager.Instance.GetContainerPreview(ContainerSelected?.Uuid.ToString());
                if (preview != null)
                {
                    ContainerSelected.Border.Effects.MoveType = param == "0" ? MoveType.RightToLeft : MoveType.LeftToRight;
                    preview?.SetWidgetBorderDirection(param == "0" ? 0 : 1);
                    this.SaveData(true);
                }
            }
        }

        private void SetFirstColor(string color)
        {
            var preview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
            if (preview != null)
            {
                // An empty or null color falls back to the same value that SetPropertyBorderType
                // writes when the border is removed, and it is stored in both the model and the
                // preview.
                var realColor = string.IsNullOrEmpty(color) ? "#00000000" : color;
                ContainerSelected.Border.BackgroundColor = realColor;
                preview?.SetWidgetBorderBackColor(realColor);
                this.SaveData(true);
            }
        }

        private void SetSecondColor(string color)
        {
            var preview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
            if (preview != null)
            {
                var realColor = string.IsNullOrEmpty(color) ? "#00000000" : color;
                ContainerSelected.Border.ForegroundColor = realColor;
                preview?.SetWidgetBorderGraColor(realColor);
                this.SaveData(true);
            }
        }


        private void SetBorderWidth(double width)
        {
            var preview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
            if (preview != null)
            {
                // The model keeps the rounded width even when it is 0, while the preview gets at
                // least 1. For example, 0.4 stores 0 and draws 1.
                var realwidth = Convert.ToInt32(width);
                ContainerSelected.Border.Width = realwidth;
                preview?.SetWidgetBorderWidth(realwidth < 1 ? 1 : realwidth);
                this.SaveData(true);
            }
        }

        private void SetBorderScrollSpeed(double scrollSpeed)
        {
            var preview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
            if (preview != null)
            {
                int speed = Convert.ToInt32(scrollSpeed);
                this.ContainerSelected.Border.Effects.Speed = speed;
                preview.SetWidgetBorderScrollSpeed(speed);
                this.SaveData(true);
            }
        }

        private void SetPatternBorder(MemberValue patternStylesSelected)
        {
            var preview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
            if (preview != null && patternStylesSelected != null)
            {
                // The item's own PatternBorderWidth is used when positive. Otherwise the catalog
                // entry for the same Mvalue supplies it. If neither applies, the non-positive
                // width is kept.
                var borderWidth = patternStylesSelected.PatternBorderWidth;
                if (borderWidth <= 0 && PatternBorderCatalog.TryGetByMvalue(patternStylesSelected.Mvalue, out var entry))
                {
                    borderWidth = entry.BorderWidth;
                }
                // Both BorderSource and OriginalBorderSource point to the pattern image. The width
                // is stored without the minimum of 1 that SetBorderWidth applies to the preview.
                this.ContainerSelected.Border.OriginalBorderSource = patternStylesSelected.ImagePath;
                this.ContainerSelected.Border.Width = borderWidth;
                this.ContainerSelected.Border.Style = patternStylesSelected.Mvalue;
                this.ContainerSelected.Border.BorderSource = patternStylesSelected.ImagePath;
                preview.SetWidgetBorderType(patternStylesSelected.Mvalue, patternStylesSelected.ImagePath);
                preview.SetWidgetBorderWidth(borderWidth);
                this.SaveData(true);
            }
        }

        private void SetBorderStyle(MemberValue borderStylesSelected)
        {
            var preview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
            if (preview != null && borderStylesSelected != null)
            {
                this.ContainerSelected.Border.BorderSource = borderStylesSelected.ImagePath;
                this.ContainerSelected.Border.OriginalBorderSource = borderStylesSelected.ImagePath;
                ContainerSelected.Border.Style = borderStylesSelected.Mvalue;
                // Changing the style re-applies the current colors and width, so the new style
                // keeps the settings already chosen in the panel.
                this.ContainerSelected.Border.BackgroundColor = this.FirstBColor;
                this.ContainerSelected.Border.ForegroundColor = this.SecondBColor;
                var width = Convert.ToInt32(this.BorderWidth);
                this.ContainerSelected.Border.Width = width;
                preview?.SetWidgetBorderType(borderStylesSelected.Mvalue, borderStylesSelected.ImagePath);
                preview?.SetWidgetBorderWidth(width < 1 ? 1 : width);
                preview?.SetWidgetBorderBackColor(this.FirstBColor);
                preview?.SetWidgetBorderGraColor(this.SecondBColor);
                this.SaveData(true);
            }
        }

        private void SetPropertyBorderType(MemberValue borderTypeSelected)
        {
            var preview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
            // Only Mvalue 0, 1 and 2 are handled; any other value changes nothing and does not
            // save.
            switch (borderTypeSelected.Mvalue)
            {
                case 0: //无边框
                    this.IsHasBorder = false;
                    this.IsHasBorderColor = false;
                    preview?.SetWidgetBorderType(0, string.Empty);
                    this.ContainerSelected.Border.Width = 0;
                    ContainerSelected.Border.Style = 0;
                    this.ContainerSelected.Border.BackgroundColor = "#00000000";
                    this.SaveData(true);
                    break;
                case 1: //动态边框
                    this.IsHasBorder = true;
                    this.IsHasBorderColor = true;
                    // Assigning the first style runs SetBorderStyle through the setter before
                    // InitBorderStyles sets up the preview, so the model has a style even before
                    // the init.
                    this.BorderStylesSelected = this.BorderStyles.FirstOrDefault();
                    this.InitBorderStyles(preview);
                    this.SaveData(true);
                    break;
                case 2: //静态边框
                    this.IsHasBorder = true;
                    this.IsHasBorderColor = false;
                    // The setter has already run SetPatternBorder. The image paths are then
                    // written again directly, so the model points at the first pattern before
                    // InitPatternBorder runs.
                    this.PatternStylesSelected = this.PatternStyles.FirstOrDefault();
                    if (this.PatternStylesSelected != null)
                    {
                        this.ContainerSelected.Border.BorderSource = this.PatternStylesSelected.ImagePath;
                        this.ContainerSelected.Border.OriginalBorderSource = this.PatternStylesSelected.ImagePath;
                    }
                    this.InitPatternBorder(preview);
                    this.SaveData(true);
                    break;
            }
        }
    }

}
