/*
 * Connects the native preview window to this edit view and builds the custom-layout shortcut
 * buttons. SetPreviewCallback creates one handler per preview event and registers each with
 * RtPreviewDll, then calls SetPreviewDragCallback and SetScreenShotCallback to register the drag,
 * drop and screenshot handlers. Most handlers read an ANSI string from the native pointer and
 * filter or parse it on the calling thread. They then hand the result to the view model through
 * Application.Current.Dispatcher.InvokeAsync, so the view model and controls are touched on the UI
 * thread. The selection and double-click handlers share _selectedWidgetLock and
 * _lastSelectedWidgetId, which suppress repeated selection of the same container. The rest of the
 * file sizes the canvas scale, renders layout thumbnails into bitmaps, and picks the preview's
 * layout size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AngleSharp.Common;
using GongSolutions.Wpf.DragDrop.Utilities;
using Microsoft.Practices.Composite;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Buttons;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel;
using LayoutBorder = Brireria.UI.Program.Models.LayoutBorder;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// Interaction logic for PlayListEdit.xaml
    /// </summary>
    public partial class PlayListEdit : LifecycleUserControl
    {
        /// <summary>
        /// Builds every preview callback and registers them in one pass. The handlers are stored in
        /// members before being passed to RtPreviewDll, so the view keeps its own reference to each
        /// delegate. The screenshot wiring at the end reads DataContext, so this method must run
        /// once the PlayListEditViewModel is in place.
        /// </summary>
        private void SetPreviewCallback()
        {
            OnWidgetContainerSelectCallback = ptr =>
            {
                // Selection and double-click events can arrive from the native side on another
                // thread. Holding the lock means the read-compare-write on _lastSelectedWidgetId
                // happens as one step.
                lock (_selectedWidgetLock)
                {
                    var jsonStr = Marshal.PtrToStringAnsi(ptr) ?? "";
                    // An empty payload means nothing is selected. Resetting _lastSelectedWidgetId
                    // here lets the next click on the same container raise a selection again
                    // instead of being skipped as a duplicate.
                    if (jsonStr == "")
                    {
                        _lastSelectedWidgetId = "";
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            pLEditVM.OnSelectWidget(null, null);
                            // Switches the property panel to index 1 and scrolls it to the top, so
                            // the panel for the newly selected item is shown from its start.
                            propertySetting.SelectedIndex = 1;
                            propertyScroll.ScrollToTop();
                        });
                        return;
                    }
                    // Payloads that are not JSON are dropped silently and leave the last selected
                    // id unchanged.
                    if (!iJsonConvert.IsJson(jsonStr))
                    {
                        return;
                    }
                    try
                    {
                        var selectWidgetContainer = JsonConvert.DeserializeObject<SelectWidgetContainerData>(jsonStr);
                        NLogHelper.LogDebug(LogModuleType.Program, $"OnWidgetSelectCallback:{jsonStr}");
                        // Deduplication: if the container id matches the one already selected, for
                        // example two events both carrying container "A", only the first reaches
                        // the view model.
                        if (selectWidgetContainer == null || selectWidgetContainer.widgetContainerId == _lastSelectedWidgetId)
                        {
                            return;
                        }
                        // The id is recorded before the UI work is queued, so a duplicate that
                        // arrives while that work is pending is still rejected.
                        _lastSelectedWidgetId = selectWidgetContainer.widgetContainerId;
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            pLEditVM.OnSelectWidget(selectWidgetContainer.widgetContainerId, selectWidgetContainer.widgetId);
                            propertySetting.SelectedIndex = 1;
                            propertyScroll.ScrollToTop();
                        });
                        return;
                    }
                    catch (Exception e)
                    {
                        NLogHelper.LogError(LogModuleType.Program, $"OnWidgetSelectCallback:{jsonStr}", e);
                        return;
                    }
                }
            };
            OnCurrentWidgetChangedCallback = jsonPtr =>
            {
                // The payload is used directly as a widget id string and is not parsed as JSON.
                var id = Marshal.PtrToStringAnsi(jsonPtr);
                if (string.IsNullOrEmpty(id))
                {
                    return;
                }
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    pLEditVM.OnCurrentWidgetChanged(id);
                });
            };
            OnRectChangedCallback = jsonPtr =>
            {
                var json = Marshal.PtrToStringAnsi(jsonPtr);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }
                // Parses the rectangle with XBitConverter's data-contract deserializer, unlike the
                // selection handler, which uses Newtonsoft. A null result is ignored.
                var rect = XBitConverter.DataContractJsonDeserialize<PreviewWidgetRect>(json);
                if (rect == null)
                {
                    return;
                }
                pLEditVM.OnWidgetRectChanged(rect);
            };
            OnWidgetDoubleClickCallBack = ptr =>
            {
                lock (_selectedWidgetLock)
                {
                    var jsonStr = Marshal.PtrToStringAnsi(ptr) ?? "";
                    if (jsonStr == "")
                    {
                        return;
                    }
                    NLogHelper.LogDebug(LogModuleType.Program, $"OnWidgetDoubleClickCallBack:{jsonStr}");
                    // Stores the raw double-click payload as the last selected id. A later
                    // selection whose container id equals this payload is then skipped by the
                    // selection handler.
                    _lastSelectedWidgetId = jsonStr;
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Copies the view's current CanvasScale into the view model before the
                        // double-click is handled, so the view model works with the current zoom.
                        pLEditVM.CanvasScale = CanvasScale;
                        pLEditVM.OnWidgetDoubleClick(jsonStr);
                        propertySetting.SelectedIndex = 1;
                    });
                }
            };
            OnsetOnKeyChangedCallback = ptr =>
            {
                var jsonStr = Marshal.PtrToStringAnsi(ptr);
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Maps the key names sent by the preview window to the matching view model
                    // commands. Any other string, including null, falls through and does nothing.
                    if (jsonStr == "Delete")
                    {
                        pLEditVM.DeleteWidgetCommand.Execute(null);
                    }
                    else if (jsonStr == "Ctrl + X")
                    {
                        pLEditVM.CutWidgetCommand.Execute(null);
                    }
                    else if (jsonStr == "Ctrl + C")
                    {
                        pLEditVM.CopyWidgetCommand.Execute(null);
                    }
                    else if (jsonStr == "Ctrl + V")
                    {
                        pLEditVM.PasteWidgetCommand.Execute(null);
                    }
                });
            };
            OnFpsCallback = fpsPtr =>
            {
                var fpsStr = Marshal.PtrToStringAnsi(fpsPtr);
                // A null pointer string is treated as "0". TryParse leaves result at 0 for text
                // that is not an integer.
                if (fpsStr == null)
                    fpsStr = "0";
                int result = 0;
                int.TryParse(fpsStr, out result);
            };
            OnMouseWheelChangedCallback = changedstr =>
            {
                // A null string becomes "0", which matches neither "up" nor "down", so the wheel
                // event is ignored.
                var fpsStr = Marshal.PtrToStringAnsi(changedstr) ?? "0";
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (fpsStr == "up")
                    {
                        // Reuses the existing area button handlers, passing null for sender and
                        // event args: "up" calls MoreAreaClick and "down" calls LessAreaClick.
                        MoreAreaClick(null, null);
                    }
                    else if (fpsStr == "down")
                    {
                        LessAreaClick(null, null);
                    }
                });
            };
            //Widget满屏回调
            OnWidgetFullCalTback = jsonPtr =>
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Fills the Program_MaxWindowCount resource text with the number 20 and shows
                    // it with ResultType.None and the value 3.
                    ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Program_MaxWindowCount", null), 20),
                        ResultType.None, 3);
                });
            };
            //Ai编辑器回调
            OnAiEditCallback = ptr =>
            {
                var jsonStr = Marshal.PtrToStringAnsi(ptr) ?? "";
                if (jsonStr == "")
                {
                    return;
                }
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Passes both the original pointer and the decoded string to the view model.
                    // The null-conditional skips the call if pLEditVM is null when the queued
                    // action runs.
                    pLEditVM?.OnAiEditAction(ptr, jsonStr);
                });
            };
            OnWidgetDurationCallback = jsonPtr =>
            {
                // The try block covers reading, parsing and logging on the callback thread.
                // Exceptions thrown inside the dispatched view model call run later on the UI
                // thread and are not caught here.
                try
                {
                    var jsonStr = Marshal.PtrToStringAnsi(jsonPtr);
                    if (string.IsNullOrEmpty(jsonStr))
                    {
                        NLogHelper.LogWarn(LogModuleType.Program, "播放时长回调：JSON 数据为空");
                        return;
                    }
                    // A null result from iJsonConvert counts as a failed parse. It is logged
                    // together with the raw JSON and nothing is dispatched.
                    var callbackData = iJsonConvert.DeserializeObject<DurationCallbackData>(jsonStr);
                    if (callbackData == null)
                    {
                        NLogHelper.LogWarn(LogModuleType.Program, $"播放时长回调：JSON 解析失败，数据: {jsonStr}");
                        return;
                    }
                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"播放时长回调入参: id={callbackData.Id} type={callbackData.Type} duration={callbackData.Duration}ms rawJson={jsonStr}");
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        pLEditVM.OnWidgetDurationCallback(callbackData);
                    });
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Program, "播放时长回调处理异常", ex);
                }
            };
            // Registration order follows the assignments above. Each RtPreviewDll setter receives
            // the delegate stored in its member.
            Brireria.UI.Program.qt.RtPreviewDll.SetOnWidgetSelected(OnWidgetContainerSelectCallback);
            Brireria.UI.Program.qt.RtPreviewDll.SetOnCurrentWidgetChanged(OnCurrentWidgetChangedCallback);
            Brireria.UI.Program.qt.RtPreviewDll.SetOnRectChanged(OnRectChangedCallback);
            Brireria.UI.Program.qt.RtPreviewDll.SetOnWidgetDoubleClicked(OnWidgetDoubleClickCallBack);
            Brireria.UI.Program.qt.RtPreviewDll.SetOnKeyChanged(OnsetOnKeyChangedCallback);
            Brireria.UI.Program.qt.RtPreviewDll.SetFpsCallback(OnFpsCallback);
            Brireria.UI.Program.qt.RtPreviewDll.SetMouseWheelCallback(OnMouseWheelChangedCallback);
            Brireria.UI.Program.qt.RtPreviewDll.SetWidgetFullCalTback(OnWidgetFullCalTback);
            Brireria.UI.Program.qt.RtPreviewDll.SetWidgetDurationCallback(OnWidgetDurationCallback);
            Brireria.UI.Program.qt.RtPreviewDll.SetAiEditCallback(OnAiEditCallback);
            SetPreviewDragCallback();
            SetScreenShotCallback();
        }
        /// <summary>
        /// Registers a screenshot-finished handler that only logs the returned string. It also
        /// gives the view model an action that asks the preview to capture its window to a given
        /// path.
        /// </summary>
        private void SetScreenShotCallback()
        {
            OnScreenShotCallback = jsonPtr =>
            {
                NLogHelper.LogInfo(LogModuleType.Update, $"ScenePageScreenShotAction end:{Marshal.PtrToStringAnsi(jsonPtr)}");
            };
            Brireria.UI.Program.qt.RtPreviewDll.SetPageScreenShotCallback(OnScreenShotCallback);
            // 将页面截图功能绑定初始化至VM
            if (this.DataContext is PlayListEditViewModel vm)
            {
                vm.ScenePageScreenShotAction = path =>
                {
                    NLogHelper.LogInfo(LogModuleType.Update, $"ScenePageScreenShotAction start:{path}");
                    // Captures the window identified by winId, as that field stands when the
                    // action is invoked rather than when it was created. The result is reported
                    // through OnScreenShotCallback.
                    Brireria.UI.Program.qt.RtPreviewDll.GrabWindowImage(winId, path);
                };
            }
        }
        /// <summary>
        /// 设置拖拽回调
        /// </summary>
        private void SetPreviewDragCallback()
        {
            //监听渲染窗口新增Widget
            OnAddWidgetCallback = jsonPtr =>
            {
                NLogHelper.LogInfo("触发OnAddWidgetCallback");
                var json = Marshal.PtrToStringAnsi(jsonPtr);
                if (json == "") return;
                // While the AI editor coordinator is active, drops from the preview are ignored,
                // so the edit area is not changed during AI editing.
                if (_aiEditorCoordinator?.IsActive == true)
                {
                    NLogHelper.LogInfo("【AiBeautify】AI 编辑器模式，忽略 OnAddWidgetCallback");
                    return;
                }
                // Deserializes on the callback thread and passes only the result object to the UI
                // thread, where the widget is added and the property panel is shown from its top.
                var addWidgetResult = XBitConverter.DataContractJsonDeserialize<AddWidgetResult>(json);
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    pLEditVM.OnAddWidgetToArea(addWidgetResult);
                    propertySetting.SelectedIndex = 1;
                    propertyScroll.ScrollToTop();
                });
            };
            //监听资源面板拖拽至渲染窗口信息变更
            OnDrapInfochangedCallback = jsonPtr =>
            {
                var json = Marshal.PtrToStringAnsi(jsonPtr);
                if (json == "") return;
                // Parses the drag-progress JSON with iJsonConvert and forwards the result, which
                // may be null, to the view model on the UI thread.
                var dragResult = iJsonConvert.DeserializeObject<DragInfoChangedResult>(json);
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    pLEditVM.OnDragInfoChanged(dragResult);
                });
            };
            Brireria.UI.Program.qt.RtPreviewDll.SetDropCallback(OnAddWidgetCallback);
            Brireria.UI.Program.qt.RtPreviewDll.SetDrapInfoChangedCallback(OnDrapInfochangedCallback);
        }
        /// <summary>
        /// 调整宽高
        /// </summary>
        private void AdjustWH()
        {
            // Without a loaded play list there is no canvas size to fit, so the scale is left
            // unchanged.
            if (pLEditVM.PlayListModel == null)
            {
                return;
            }

            double actualWidth = RenderContainer.ActualWidth;
            double actualHeight = RenderContainer.ActualHeight;
            double playlistW = pLEditVM.PlayListModel.Width;
            double playlistH = pLEditVM.PlayListModel.Height;
            // Each factor is truncated, not rounded, to two decimals. A 1000x500 container and a
            // 1920x1080 play list give 0.5208 -> 0.52 and 0.4629 -> 0.46, and the smaller one,
            // 0.46, is used so the whole canvas fits.
            double wFactor = Math.Floor(actualWidth / playlistW * 100) / 100.0;
            double hFactor = Math.Floor(actualHeight / playlistH * 100) / 100.0;
            var scale = wFactor < hFactor ? wFactor : hFactor;
            // A play list width or height of 0 makes the division infinite, which would give an
            // unusable scale, so the method returns early.
            if (double.IsInfinity(scale))
            {
                return;
            }
            // A container smaller than 1% of the play list truncates to 0. It is raised to a 0.1
            // floor and capped at 4 above.
            if (scale == 0)
            {
                scale = 0.1;
            }
            if (scale > 4)
            {
                scale = 4;
            }
            _scale = scale;
            UpdateScaleText();
            // The native window is resized only after it exists. Before that, winId is zero and
            // only _scale and the label change.
            if (winId != IntPtr.Zero)
            {
                UpdateWindowSize();
            }
            try
            {
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"[PlayListEdit] AdjustWH: renderContainer={actualWidth:0.##}x{actualHeight:0.##}, " +
                    $"playListSize={playlistW:0.##}x{playlistH:0.##}, " +
                    $"wFactor={wFactor:0.###}, hFactor={hFactor:0.###}, scale(=CanvasScale)={_scale:0.###}, " +
                    $"dpiScale={dpiScale:0.###}");
            }
            catch
            {
                // 日志失败不影响业务
            }
        }
        /// <summary>
        /// 更新界面
        /// </summary>
        private void UpdateScaleText()
        {
            // Rounds the scale to two decimals and shows it as a whole percentage. 0.46 displays
            // as "46%" and 1.5 as "150%".
            scaleText.Text = $"{Math.Round(_scale, 2) * 100:0}" + "%";
        }
        /// <summary>
        /// 自定义布局操作
        /// </summary>
        /// <param name="model"></param>
        /// <param name="isAdd"></param>
        public void LayoutBorderOper(LayoutBorderModel? model, bool isAdd)
        {
            // With isAdd true, builds a thumbnail button for the layout and indexes it by name.
            // With isAdd false, removes the button indexed under that name. A null model does
            // nothing.
            if (model == null) return;
            var layoutWarpPanel = (WrapPanel)FindName("LayoutWarpPanel");
            if (isAdd)
            {
                var imageWidth = 34.0;
                var imageHeight = 34.0;
                var buttonWidth = 64.0;
                var buttonHeight = 64.0;
                var canvas = new Canvas
                {
                    ClipToBounds = true,
                };
                // The thumbnail is a 34x34 rounded frame with a 2px outline. Its inner Canvas
                // clips the region outlines so none spill outside.
                var rootGrid = new System.Windows.Controls.Border
                {
                    Width = imageWidth,
                    Height = imageHeight,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(2),
                    BorderBrush = layoutBorderBrush,
                    CornerRadius = new CornerRadius(4),
                    ClipToBounds = true,
                };
                var border = rootGrid;
                border.Child = canvas;
                // 遍历生成各布局分区边框
                foreach (var lb in model.LayoutBorders)
                {
                    // Regions are placed by percentage of the 34-unit frame. PercentX 50 with
                    // PercentWidth 50 gives left 17 and width 17.
                    double left = lb.PercentX * border.Width / 100;
                    double top = lb.PercentY * border.Height / 100;
                    double width = lb.PercentWidth * border.Width / 100;
                    double height = lb.PercentHeight * border.Height / 100;
                    var borderTemp1 = new System.Windows.Controls.Border
                    {
                        Width = width,
                        Height = height,
                        BorderThickness = new Thickness(2),
                        BorderBrush = layoutBorderBrush
                    };
                    canvas.Children.Add(borderTemp1);
                    // The Canvas starts inside the frame's 2px border, so each region is shifted
                    // up and left by 2 to line its outline up with the frame edge.
                    Canvas.SetTop(borderTemp1, top - 2);
                    Canvas.SetLeft(borderTemp1, left - 2);
                }
                var buttonTemp = new System.Windows.Controls.Border
                {
                    Width = buttonWidth,
                    Height = buttonHeight,
                    Background = layoutBorderBackgroundBrush,
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(4),
                    ClipToBounds = true,
                };
                border.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                border.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                border.Margin = new Thickness(0);
                // The frame is centred in a 64x64 background tile. The whole tile is then rendered
                // into a bitmap that becomes the button image, so the button holds no live layout
                // visuals.
                buttonTemp.Child = border;
                var image = ConvertUIElementToImageSource(buttonTemp, buttonWidth, buttonHeight);
                var layoutBtn = new ImageButton
                {
                    Style = ResourceDictionaryManager.GetResourceObj<System.Windows.Style>("LayoutImageButton1"),
                    Content = model.Name,
                    ImagePath = image,
                    Margin = new Thickness(9,0,9,0),
                    ToolTip = model.Name
                };
                // The click lazily starts the preview with InitQt if needed, then adds the layout
                // to the edit area through a comma-separated command string whose last field is
                // the layout name.
                layoutBtn.Click += (sender, e) =>
                {
                    if (!isInit)
                    {
                        InitQt();
                    }
                    pLEditVM.AddMediaToEditArea.Execute($"false,0,{model.Name}");
                };
                var contextMenu = new System.Windows.Controls.ContextMenu { Style = ResourceDictionaryManager.GetResourceObj<System.Windows.Style>("TransparentContextMenuStyle") };
                // The delete item carries the layout name in Tag, which DeleteMenuItem_Click reads
                // to know which layout to remove.
                var deleteMenuItem = new MenuItem { Tag = model.Name, Style = ResourceDictionaryManager.GetResourceObj<System.Windows.Style>("MenuItemDeleteStyle") };
                deleteMenuItem.SetResourceReference(MenuItem.HeaderProperty, "Common_Delete_Text");
                deleteMenuItem.Click += DeleteMenuItem_Click;
                contextMenu.BorderThickness = new Thickness(0);
                contextMenu.Background = Brushes.Transparent;
                contextMenu.Items.Add(deleteMenuItem);
                layoutBtn.ContextMenu = contextMenu;
                layoutWarpPanel.Children.Add(layoutBtn);
                // The button has already been added to the panel. For a name seen before, only the
                // dictionary entry changes, so the dictionary always points at the newest button
                // for that name.
                if (layoutBorderDic.ContainsKey(model.Name))
                {
                    layoutBorderDic[model.Name] = layoutBtn;
                    return;
                }
                layoutBorderDic.TryAdd(model.Name, layoutBtn);
            }
            else
            {
                // Removal works only through the dictionary. A name that was never added is logged
                // with inDic=false and leaves the panel untouched.
                var exists = layoutBorderDic.ContainsKey(model.Name);
                NLogHelper.LogInfo(LogModuleType.Page,
                    $"移除自定义布局按钮 name={model.Name} inDic={exists}");
                if (exists)
                {
                    layoutWarpPanel.Children.Remove(layoutBorderDic[model.Name]);
                    layoutBorderDic.Remove(model.Name);
                }
            }
        }
        /// <summary>
        /// 截图获取各点的位置、宽高
        /// </summary>
        /// <param name="element"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private static ImageSource ConvertUIElementToImageSource(UIElement element, double width, double height)
        {
            // Empty input or a non-positive size returns a transparent 1x1 bitmap instead of
            // attempting a render.
            if (element == null || width <= 0 || height <= 0)
            {
                return CreateDefaultImageSource();
            }
            int w = (int)Math.Round(width);
            int h = (int)Math.Round(height);
            // The element is not in a visual tree, so it must be measured, arranged and updated by
            // hand. Without this it has no size and renders as empty.
            element.Measure(new System.Windows.Size(w, h));
            element.Arrange(new Rect(0, 0, w, h));
            element.UpdateLayout();
            // At 96 DPI one device-independent unit is one pixel, so a 64x64 request gives a 64x64
            // bitmap.
            var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            target.Render(element);
            // 把 BitmapSource 冻结为不可变对象，可安全被后续 Image.Source 反复引用
            target.Freeze();
            return target;
        }
        /// <summary>
        /// 创建默认图片源
        /// </summary>
        /// <returns></returns>
        public static ImageSource CreateDefaultImageSource()
        {
            var writeableBitmap = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Pbgra32, null);
            writeableBitmap.Lock();
            // The pixel's four bytes are all zero, which in premultiplied BGRA is fully
            // transparent. The stride of 4 is one row of one 4-byte pixel.
            byte[] pixels = new byte[4];
            writeableBitmap.WritePixels(new Int32Rect(0, 0, 1, 1), pixels, 4, 0);
            writeableBitmap.Unlock();
            return writeableBitmap;
        }
        /// <summary>
        /// 设置边框触发器
        /// </summary>
        /// <param name="border"></param>
        public static void SetBorderTrigger(System.Windows.Controls.Border border)
        {
            // Creates a new Border style whose IsMouseOver trigger sets the background and the
            // inherited text foreground from two theme brushes. It replaces any style the border
            // already had.
            var style = new System.Windows.Style(typeof(System.Windows.Controls.Border));
            var trigger = new Trigger { Property = System.Windows.Controls.Border.IsMouseOverProperty, Value = true };
            var setter = new Setter { Property = System.Windows.Controls.Border.BackgroundProperty, Value = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("LayoutToggleButtonCliekForeground") };
            trigger.Setters.Add(setter);
            setter = new Setter { Property = TextElement.ForegroundProperty, Value = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("LayoutToggleButtonCheckedForeground") };
            trigger.Setters.Add(setter);
            style.Triggers.Add(trigger);
            border.Style = style;
        }
        /// <summary>
        /// 定制自定义布局按钮菜单事件
        /// </summary>
        /// <param name="model"></param>
        /// <param name="outerBorder"></param>
        private void AddEvent(LayoutBorderModel model, System.Windows.Controls.Border outerBorder)
        {
            // Gives the border hover, pressed and released looks and runs the add-layout command
            // on release. The hover brush is applied on enter and the tooltip shows the layout
            // name.
            outerBorder.MouseEnter += (sender, e) =>
            {
                outerBorder.Background = layoutBorderMouseoverBrush;
                outerBorder.ToolTip = model.Name;
            };
            outerBorder.MouseLeave += (sender, e) =>
            {
                // While the button is held, the mouse is captured, so leaving the border keeps the
                // pressed brush until release.
                if (!outerBorder.IsMouseCaptured)
                {
                    outerBorder.Background = System.Windows.Media.Brushes.Transparent;
                }
            };
            outerBorder.MouseLeftButtonDown += (sender, e) =>
            {
                outerBorder.Background = layoutBorderClickBrush;
                // Capturing the mouse makes sure MouseLeftButtonUp reaches this border even if the
                // pointer is released outside it.
                outerBorder.CaptureMouse();
            };
            outerBorder.MouseLeftButtonUp += (sender, e) =>
            {
                outerBorder.ReleaseMouseCapture();
                // The background after release depends on whether the pointer is still over the
                // border. The add command that follows runs in both cases.
                if (outerBorder.IsMouseOver)
                {
                    outerBorder.Background = layoutBorderMouseoverBrush;
                }
                else
                {
                    outerBorder.Background = System.Windows.Media.Brushes.Transparent;
                }
                if (!isInit)
                {
                    InitQt();
                }
                pLEditVM.AddMediaToEditArea.Execute($"false,0,{model.Name}");
            };
        }
        /// <summary>
        /// 删除自定义布局
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }
            // The sender is cast directly to MenuItem. Its Tag holds the layout name set when the
            // button was built.
            var meunItem = (MenuItem)sender;
            if (meunItem.Tag == null) return;
            var modelName = meunItem.Tag.ToString();
            if (modelName == null) return;
            DialogWindow dialog = new DialogWindow(true);
            // The flag starts as true and only the cancel callback clears it. ShowDialog blocks
            // until the dialog closes, so the flag is final when it is checked below.
            var isDelOk = true;
            if (dialog.DataContext is DialogBoxViewModel vm)
            {
                vm.SetDialogType(DialogType.decide, ResourceDictionaryManager.GetResource("PlayList_LayoutDelete"));
                vm.RightButtomText = ResourceDictionaryManager.GetResource("PlayList_MusicDel");
                vm.TipsVisibility = Visibility.Visible;
                vm.ConfirmCallback = () =>
                {
                    isDelOk = true;
                };
                vm.CancelCallback = () =>
                {
                    isDelOk = false;
                };
                dialog.ShowDialog();
            }
            if (!isDelOk) return;
            // Removal is delegated to the view model by name. The button itself is not removed
            // here.
            pLEditVM.DeleteFromLayoutBorders(modelName);
        }
        /// <summary>
        /// 同下；desiredPhysicalWidth 为兜底宽度，不给时为 0（即 800）
        /// </summary>
        private double ResolvePreviewLayoutWidth(double? desiredPhysicalWidth = null) =>
            ResolvePreviewLayoutWidth(desiredPhysicalWidth ?? 0);

        /// <summary>
        /// 同下；desiredPhysicalHeight 为兜底高度，不给时为 0（即 600）
        /// </summary>
        private double ResolvePreviewLayoutHeight(double? desiredPhysicalHeight = null) =>
            ResolvePreviewLayoutHeight(desiredPhysicalHeight ?? 0);

        /// <summary>
        /// 优先使用最近一次真实截图渲染区尺寸，避免隐藏页瞬间 ActualWidth 变 0 时把布局掉到兜底尺寸。
        /// </summary>
        /// <param name="fallbackWidth">兜底宽度</param>
        /// <returns>可用宽度</returns>
        private double ResolvePreviewLayoutWidth(double fallbackWidth)
        {
            // Uses the first positive width in this order: RenderContainer, then _renderControl,
            // then the caller's fallback, then 800. A hidden page whose container reports 0 still
            // gets the render control's size.
            if (RenderContainer.ActualWidth > 0)
            {
                return RenderContainer.ActualWidth;
            }
            if (_renderControl?.ActualWidth > 0)
            {
                return _renderControl.ActualWidth;
            }
            return fallbackWidth > 0 ? fallbackWidth : 800;
        }

        /// <summary>
        /// 优先使用最近一次真实截图渲染区尺寸，隐藏页瞬间 ActualHeight 变 0 时不再把布局按兜底高度重算。
        /// </summary>
        /// <param name="fallbackHeight">兜底高度</param>
        /// <returns>可用高度</returns>
        private double ResolvePreviewLayoutHeight(double fallbackHeight)
        {
            // Same order as for width: RenderContainer, then _renderControl, then a positive
            // fallback, otherwise 600.
            if (RenderContainer.ActualHeight > 0)
            {
                return RenderContainer.ActualHeight;
            }
            if (_renderControl?.ActualHeight > 0)
            {
                return _renderControl.ActualHeight;
            }
            return fallbackHeight > 0 ? fallbackHeight : 600;
        }

        /// <summary>
        /// 判断预览回调是否可处理：渲染窗口有效时直接处理，否则尝试恢复，仍失败则记录并忽略。
        /// </summary>
        private bool TryHandlePreviewCallback(string callbackName, string? callbackWinId = null)
        {
            // All three conditions must hold: the surface is marked active, the preview is
            // initialized, and a native window handle exists.
            if (_previewSurfaceActive && isInit && winId != IntPtr.Zero)
            {
                return true;
            }
            // Only when the normal state fails is recovery attempted. The callback is accepted if
            // recovery succeeds; otherwise it is logged as stale and the caller should ignore it.
            if (TryRecoverPreviewSurfaceFromCallback(callbackName, callbackWinId))
            {
                return true;
            }
            LogStalePreviewCallback(callbackName, callbackWinId);
            return false;
        }
    }
}
