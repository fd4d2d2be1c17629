/*
 * Collects five ratings and a free-text comment, keeps a submit command's availability in step
 * with them, and sends the feedback through an injected service. Every rating or content change
 * goes through RefreshSubmitState, so CanSubmit and the command's CanExecute follow HasValidInput.
 * While IsSubmitting is set, the rating and content setters drop writes, so the values sent match
 * what was on screen when the submit began. SubmitAsync owns one CancellationTokenSource per run;
 * CancelSubmit cancels it. SubmitCompleted is raised only when that run was not cancelled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.EvaluationFeedback;

namespace Brireria.UI.Toolsmenu.ViewModel.Help.EvaluationFeedback
{
    public sealed class EvaluationFeedbackViewModel : ViewModelBase
    {
        /// <summary>
        /// Compared with string.Length, so it counts UTF-16 chars. Longer content is not truncated;
        /// it only makes the input invalid.
        /// </summary>
        public const int MaxContentLength = 800;
        private readonly IEvaluationFeedbackService _service;

        private int _dimFunction;
        private int _dimEasy;
        private int _dimSmooth;
        private int _dimStable;
        private int _dimProfessional;
        private string _content = string.Empty;
        private bool _isSubmitting;
        /// <summary>
        /// Set only during a running SubmitAsync and null otherwise, so CancelSubmit does nothing
        /// when no submit is in flight.
        /// </summary>
        private CancellationTokenSource? _submitCancellationSource;

        public EvaluationFeedbackViewModel(IEvaluationFeedbackService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            // CanExecute uses HasValidInput and not CanSubmit, and concurrent executions are
            // allowed. Repeated invocations are therefore stopped by the IsSubmitting check at the
            // start of SubmitAsync.
            SubmitCommand = new AsyncRelayCommand(SubmitAsync, HasValidInput, AsyncRelayCommandOptions.AllowConcurrentExecutions);
        }

        public int DimFunction
        {
            get => _dimFunction;
            set => SetRating(ref _dimFunction, value, nameof(DimFunction));
        }

        public int DimEasy
        {
            get => _dimEasy;
            set => SetRating(ref _dimEasy, value, nameof(DimEasy));
        }

        public int DimSmooth
        {
            get => _dimSmooth;
            set => SetRating(ref _dimSmooth, value, nameof(DimSmooth));
        }

        public int DimStable
        {
            get => _dimStable;
            set => SetRating(ref _dimStable, value, nameof(DimStable));
        }

        public int DimProfessional
        {
            get => _dimProfessional;
            set => SetRating(ref _dimProfessional, value, nameof(DimProfessional));
        }

        public string Content
        {
            get => _content;
            set
            {
                if (_isSubmitting)
                {
                    return;
                }

                // Null is stored as an empty string. An unchanged value returns early so no extra
                // notifications are raised.
                if (!SetProperty(ref _content, value ?? string.Empty))
                {
                    return;
                }

                // ContentLength is computed, so its change has to be announced by hand.
                RaisePropertyChanged(nameof(ContentLength));
                RefreshSubmitState();
            }
        }

        public int ContentLength => Content.Length;
        public bool CanSubmit => !_isSubmitting && HasValidInput();

        public bool IsSubmitting
        {
            get => _isSubmitting;
            private set
            {
                // CanSubmit depends on IsSubmitting and is re-announced whenever IsSubmitting
                // flips.
                if (SetProperty(ref _isSubmitting, value))
                {
                    RaisePropertyChanged(nameof(CanSubmit));
                }
            }
        }

        public IAsyncRelayCommand SubmitCommand { get; }
        public event Action<FeedbackSubmitStatus>? SubmitCompleted;

        public void CancelSubmit()
        {
            _submitCancellationSource?.Cancel();
        }

        private async Task SubmitAsync()
        {
            // A second invocation while one is running is logged and ignored.
            if (IsSubmitting)
            {
                NLogHelper.LogDebug(LogModuleType.EvaluationFeedback, "[EvaluationFeedback] DuplicateSuppressed state=Submitting");
                return;
            }

            if (!HasValidInput())
            {
                return;
            }

            IsSubmitting = true;
            SubmitCommand.NotifyCanExecuteChanged();
            NLogHelper.LogInfo(LogModuleType.EvaluationFeedback, $"[EvaluationFeedback] SubmitAccepted hasRating={HasRating()} contentLength={ContentLength}");

            // Disposed when the method exits, after the finally block has cleared the field.
            using var cancellationSource = new CancellationTokenSource();
            _submitCancellationSource = cancellationSource;

            try
            {
                var model = new Core.EvaluationFeedback.EvaluationFeedbackModel(
                    DimFunction,
                    DimEasy,
                    DimSmooth,
                    DimStable,
                    DimProfessional,
                    Content);
                var status = await _service.SubmitAsync(model, cancellationSource.Token);
                // If cancellation was requested but the service still returned normally, the
                // status is discarded and no event fires.
                if (!cancellationSource.IsCancellationRequested)
                {
                    SubmitCompleted?.Invoke(status);
                }
            }
            catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
            {
                NLogHelper.LogInfo(LogModuleType.EvaluationFeedback, "[EvaluationFeedback] SubmitCanceled reasonCode=UserCanceled");
            }
            finally
            {
                // The field is cleared only while it still refers to this run's source.
                if (ReferenceEquals(_submitCancellationSource, cancellationSource))
                {
                    _submitCancellationSource = null;
                }

                IsSubmitting = false;
                SubmitCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Values are not clamped. For example, setting 7 is stored and simply makes HasValidInput
        /// false. Writes during a submit are ignored, and an unchanged value skips the refresh.
        /// </summary>
        private void SetRating(ref int field, int value, string propertyName)
        {
            if (_isSubmitting)
            {
                return;
            }

            if (SetProperty(ref field, value, propertyName))
            {
                RefreshSubmitState();
            }
        }

        /// <summary>
        /// Examples: all ratings 0 with content "  " is invalid; DimEasy 3 with empty content is
        /// valid; DimStable 6 is invalid whatever the content; any rating plus content longer than
        /// 800 is invalid.
        /// </summary>
        private bool HasValidInput()
        {
            var ratingInRange = new[] { DimFunction, DimEasy, DimSmooth, DimStable, DimProfessional }
                .All(value => value is >= 0 and <= 5);
            var hasFeedbackContent = HasRating() || !string.IsNullOrWhiteSpace(Content);

            return ratingInRange && ContentLength <= MaxContentLength && hasFeedbackContent;
        }

        private bool HasRating()
        {
            // A rating of 0 counts as "not rated".
            return DimFunction > 0 || DimEasy > 0 || DimSmooth > 0 || DimStable > 0 || DimProfessional > 0;
        }

        private void RefreshSubmitState()
        {
            RaisePropertyChanged(nameof(CanSubmit));
            SubmitCommand.NotifyCanExecuteChanged();
        }
    }
}
