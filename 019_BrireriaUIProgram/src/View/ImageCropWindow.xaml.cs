/*
 * Modal crop dialog for an image widget: it loads the widget's picture, lets the user drag a
 * rectangle on a canvas of the image's pixel size, optionally holds an aspect ratio, and on
 * confirm writes the cropped region as a new PNG in a temp folder and applies it to the widget
 * with the save callback. The crop area is kept in image pixels and the on-screen rectangle is
 * updated together with it. If the picture file is missing the window still opens with no image,
 * and confirm only closes it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// 裁剪图片控件的图片：在原图上拖出裁剪框（可按比例约束），确定后把裁剪结果写为新文件并应用到控件
    /// </summary>
    public partial class ImageCropWindow : Window
    {
        private readonly WidgetData _widget;
        private readonly Action _saveCallback;
        /// <summary>
        /// Null when the picture could not be found; every handler checks it or is only reached
        /// after a drag that requires it.
        /// </summary>
        private BitmapSource _bitmap;
        /// <summary>
        /// Anchor corner of the current drag in canvas coordinates, which equal image pixels here.
        /// </summary>
        private Point _dragStart;
        private bool _isDragging;
        /// <summary>
        /// Current crop in image pixels; it starts as the whole image and is what Confirm cuts out.
        /// </summary>
        private Int32Rect _cropArea;

        public ImageCropWindow(WidgetData widget, Action saveCallback)
        {
            InitializeComponent();
            _widget = widget;
            _saveCallback = saveCallback;
            Owner = Application.Current?.MainWindow;
            ratioBox.ItemsSource = Enum.GetValues(typeof(ImageCropRatioMode));
            ratioBox.SelectedItem = ImageCropRatioMode.Free;
            LoadImage();
        }

        /// <summary>
        /// Falls back to Free when nothing, or something that is not a mode value, is selected.
        /// </summary>
        private ImageCropRatioMode RatioMode => ratioBox.SelectedItem is ImageCropRatioMode mode ? mode : ImageCropRatioMode.Free;

        private void LoadImage()
        {
            var path = ImageMediaEditHelper.ResolvePictureFilePath(_widget);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                NLogHelper.LogWarn($"ImageCropWindow 图片不存在 widget={_widget.Uuid} path={path}");
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            _bitmap = bitmap;
            image.Source = bitmap;
            // The canvas and image host take the bitmap's pixel size as their width and height, so
            // positions read from cropCanvas are used directly as pixel coordinates.
            imageHost.Width = cropCanvas.Width = bitmap.PixelWidth;
            imageHost.Height = cropCanvas.Height = bitmap.PixelHeight;
            // The initial crop covers the whole image.
            SetCropArea(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
        }

        private void SetCropArea(Int32Rect area)
        {
            _cropArea = area;
            Canvas.SetLeft(cropRect, area.X);
            Canvas.SetTop(cropRect, area.Y);
            cropRect.Width = area.Width;
            cropRect.Height = area.Height;
        }

        private void CropCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_bitmap == null) return;
            _dragStart = e.GetPosition(cropCanvas);
            _isDragging = true;
            // Capturing the mouse keeps move and release events coming when the pointer leaves the
            // canvas; the clamping in UpdateCropFromDrag keeps such points inside the image.
            cropCanvas.CaptureMouse();
        }

        private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            UpdateCropFromDrag(e.GetPosition(cropCanvas));
        }

        private void CropCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            _isDragging = false;
            cropCanvas.ReleaseMouseCapture();
            // The release position is applied once more so the final box matches where the button
            // went up.
            UpdateCropFromDrag(e.GetPosition(cropCanvas));
        }

        /// <summary>
        /// 拖拽起点到当前点为裁剪框；有比例时宽度优先，高度随比例，并限制在图片内
        /// </summary>
        private void UpdateCropFromDrag(Point current)
        {
            // Example on an 800 by 600 image dragged from (100,100) to (500,700): free gives x1
            // 100, y1 100, width min(400,700)=400, height min(600,500)=500; a 16:9 ratio gives
            // height 400/1.78=225, which fits; a ratio of 0.5 gives height 800, which passes the
            // bottom, so height becomes 500 and width 250.
            double maxW = _bitmap.PixelWidth;
            double maxH = _bitmap.PixelHeight;
            double x1 = Math.Clamp(Math.Min(_dragStart.X, current.X), 0, maxW);
            double y1 = Math.Clamp(Math.Min(_dragStart.Y, current.Y), 0, maxH);
            double width = Math.Min(Math.Abs(current.X - _dragStart.X), maxW - x1);
            double height = Math.Min(Math.Abs(current.Y - _dragStart.Y), maxH - y1);
            var ratio = GetRatio();
            if (ratio is double r && r > 0)
            {
                height = width / r;
                if (y1 + height > maxH)
                {
                    height = maxH - y1;
                    width = height * r;
                }
            }

            // A box under one pixel in either dimension, such as a click without moving, keeps the
            // previous crop.
            if (width < 1 || height < 1) return;
            // Coordinates and size are truncated to whole pixels.
            SetCropArea(new Int32Rect((int)x1, (int)y1, (int)width, (int)height));
        }

        private double? GetRatio()
        {
            // Original takes the ratio from the image's own pixel width and height; other modes
            // come from GetAspectRatio, and a null or non-positive result leaves the box
            // unconstrained.
            if (RatioMode == ImageCropRatioMode.Original && _bitmap != null)
            {
                return (double)_bitmap.PixelWidth / _bitmap.PixelHeight;
            }
            return RatioMode.GetAspectRatio();
        }

        private void RatioBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Switching to a free mode leaves the current box as it is.
            if (_bitmap == null || RatioMode.IsFreeResize()) return;
            // 以当前框的左上角为起点按新比例重算
            _dragStart = new Point(_cropArea.X, _cropArea.Y);
            // Replays a drag from the box's top-left to its bottom-right under the new ratio, so
            // the width is kept and the height follows, shrinking both if the height would pass
            // the bottom edge.
            UpdateCropFromDrag(new Point(_cropArea.X + _cropArea.Width, _cropArea.Y + _cropArea.Height));
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (_bitmap != null && _cropArea.Width > 0 && _cropArea.Height > 0)
            {
                try
                {
                    var cropped = new CroppedBitmap(_bitmap, _cropArea);
                    var workRoot = Path.Combine(Path.GetTempPath(), "TalleDex_ImageEdit");
                    Directory.CreateDirectory(workRoot);
                    // A fresh name on every confirm, so each crop produces a separate file.
                    var outputPath = Path.Combine(workRoot, $"{Guid.NewGuid():N}.png");
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(cropped));
                    using (var stream = File.Create(outputPath))
                    {
                        encoder.Save(stream);
                    }
                    // Any failure while cropping, encoding or applying is logged and the widget is
                    // left unchanged.
                    ImageMediaEditHelper.ApplyPictureFromFile(_widget, outputPath, _saveCallback);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("ImageCropWindow 裁剪失败", ex);
                }
            }
            // Confirm always closes the dialog with true, even when nothing was cropped or
            // cropping failed.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
