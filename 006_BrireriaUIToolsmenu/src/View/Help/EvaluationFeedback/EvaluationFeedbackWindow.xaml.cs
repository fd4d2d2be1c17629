/*
 * Hosts the rating-and-feedback form. The window binds itself to an EvaluationFeedbackViewModel
 * and listens for its SubmitCompleted event, which shows a three-second result message and closes
 * the window only when the submission succeeded. A close through the title button, the cancel
 * button or any other route cancels a pending submission. The Closed handler removes both event
 * subscriptions so the view model no longer refers back to the closed window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.EvaluationFeedback;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Toolsmenu.ViewModel.Help.EvaluationFeedback;

namespace Brireria.UI.Toolsmenu.View.Help.EvaluationFeedback;

public partial class EvaluationFeedbackWindow : LifecycleWindow
{
    private readonly EvaluationFeedbackViewModel _viewModel;

    /// <summary>
    /// Default construction uses the service's default instance. It makes the main window the
    /// owner, except when there is no main window or this window is itself the main window, because
    /// WPF does not let a window own itself.
    /// </summary>
    public EvaluationFeedbackWindow() : this(
        new EvaluationFeedbackViewModel(Bll.EvaluationFeedback.EvaluationFeedbackService.CreateDefault()))
    {
        var mainWindow = Application.Current?.MainWindow;
        if (mainWindow is not null && mainWindow != this)
        {
            Owner = mainWindow;
        }
    }

    public EvaluationFeedbackWindow(EvaluationFeedbackViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        _viewModel.SubmitCompleted += OnSubmitCompleted;
        Closed += OnWindowClosed;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs eventArgs)
    {
        _viewModel.CancelSubmit();
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs)
    {
        _viewModel.CancelSubmit();
        Close();
    }

    private void OnSubmitCompleted(FeedbackSubmitStatus status)
    {
        // Any status other than Success or Busy gets the generic failure text.
        string resourceKey = status switch
        {
            FeedbackSubmitStatus.Success => "EvaluationFeedback_SubmitSuccess",
            FeedbackSubmitStatus.Busy => "EvaluationFeedback_SystemBusy",
            _ => "EvaluationFeedback_SubmitFailed"
        };
        string message = ResourceDictionaryManager.GetResource(resourceKey);
        ResultType resultType = status == FeedbackSubmitStatus.Success ? ResultType.Correct : ResultType.Error;
        ResultBox.Instance.ShowResult(message, resultType, seconds: 3);

        if (status == FeedbackSubmitStatus.Success)
        {
            Close();
        }
    }

    private void OnWindowClosed(object sender, EventArgs eventArgs)
    {
        _viewModel.CancelSubmit();
        _viewModel.SubmitCompleted -= OnSubmitCompleted;
        Closed -= OnWindowClosed;
    }
}
