/*
 * A singleton toast that builds a coloured Border inside a Popup centred on a target element and
 * closes it with a DispatcherTimer. The popup and the timer are its only shared state. Every show
 * calls Close first, so a new message replaces the old one and the old timer cannot close the new
 * popup. Calls made on other threads are re-posted to the application dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Brireria.UI.Common.Enum;

namespace Brireria.UI.Common.View;

/// <summary>
/// 操作结果提示条（toast）。同一时间只显示一条，新的提示替换旧的；到时自动关闭。
/// 可在任意线程调用，显示总是切到 UI 线程。
/// </summary>
public sealed class ResultBox
{
    private const int DefaultSeconds = 2;
    private const double DefaultMaxWidth = 360;
    private const double WideMaxWidth = 500;

    private static readonly Lazy<ResultBox> LazyInstance = new(() => new ResultBox());

    private Popup _popup;
    private DispatcherTimer _timer;

    private ResultBox()
    {
    }

    public static ResultBox Instance => LazyInstance.Value;

    /// <summary>
    /// 以 seconds 指定显示秒数的写法，同 <see cref="ShowResult(string, ResultType, int, Action, UIElement)"/>。
    /// </summary>
    public void ShowResult(string message, ResultType resultType, int? seconds, Action callBack = null, UIElement owner = null)
    {
        // A null seconds falls back to 2; for example, ShowResult(msg, ResultType.Error, null)
        // shows for 2 seconds.
        ShowResult(message, resultType, seconds ?? DefaultSeconds, callBack, owner);
    }

    /// <summary>
    /// 显示提示。owner 为提示居中的目标，为空时用主窗口；没有主窗口时在屏幕中央显示。
    /// callBack 在点击提示条时执行（执行后提示关闭）。未给出类型时为成功提示。
    /// </summary>
    public void ShowResult(string message, ResultType resultType = ResultType.Success, int delaySeconds = DefaultSeconds, Action callBack = null, UIElement owner = null)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no running Application, or no dispatcher, the message is silently dropped.
        if (dispatcher == null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Re-enters this method on the UI thread asynchronously, so the caller returns before
            // the toast appears.
            dispatcher.BeginInvoke(new Action(() => ShowResult(message, resultType, delaySeconds, callBack, owner)));
            return;
        }

        Close();

        var text = new TextBlock
        {
            Text = message,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Width_500 raises the width cap from 360 to 500, and the text wraps within that cap.
        var border = new Border
        {
            Background = GetBackground(resultType),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 10, 16, 10),
            MaxWidth = resultType == ResultType.Width_500 ? WideMaxWidth : DefaultMaxWidth,
            Child = text
        };
        if (callBack != null)
        {
            border.Cursor = System.Windows.Input.Cursors.Hand;
            border.MouseLeftButtonUp += (_, _) =>
            {
                // Closes before running the callback, so the callback can show a new toast without
                // it being closed at once.
                Close();
                callBack();
            };
        }

        var target = owner ?? Application.Current.MainWindow;
        _popup = new Popup
        {
            Child = border,
            AllowsTransparency = true,
            StaysOpen = true,
            PlacementTarget = target,
            Placement = PlacementMode.Center
        };
        _popup.IsOpen = true;

        // Zero or negative durations become 2 seconds; for example, delaySeconds = 0 gives a
        // 2-second toast.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delaySeconds > 0 ? delaySeconds : DefaultSeconds) };
        _timer.Tick += (_, _) => Close();
        _timer.Start();
    }

    /// <summary>
    /// With no open toast both null checks skip, so repeated calls do nothing.
    /// </summary>
    private void Close()
    {
        _timer?.Stop();
        _timer = null;
        if (_popup != null)
        {
            _popup.IsOpen = false;
            _popup = null;
        }
    }

    private static Brush GetBackground(ResultType resultType)
    {
        // Tip, Wait and any other value use the partly transparent default brush, and Width_500
        // shares the Warning colour.
        return resultType switch
        {
            ResultType.Success => new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43)),
            ResultType.Error => new SolidColorBrush(Color.FromRgb(0xD9, 0x3B, 0x3B)),
            ResultType.Warning or ResultType.Width_500 => new SolidColorBrush(Color.FromRgb(0xE0, 0x8A, 0x1E)),
            _ => new SolidColorBrush(Color.FromArgb(0xE6, 0x33, 0x33, 0x33))
        };
    }
}
