/*
 * Base of the view models: the window title, the version, the busy and progress state, the message
 * and error texts the window shows, and the cancellation sources of the running job. WindowBase
 * calls ViewLoaded and ViewClosing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.Windows;

namespace NormeLix.ViewModels
{
    public class BaseViewModel : ObservableObject
    {
        string _Title = "";
        bool _Busy;
        int _Progress;
        bool _ProgressIndeterminate;
        string? _Messages;
        string? _Errors;
        string? _ErrorImg;
        bool _ErrorShow;

        /// <summary>
        /// Cancelled when the window closes; Reset gives a fresh one for each run.
        /// </summary>
        protected CancellationTokenSource _CancelToken = new CancellationTokenSource();

        /// <summary>
        /// Cancelled by the upload task when the upload fails.
        /// </summary>
        protected CancellationTokenSource _ErrorCanceler = new CancellationTokenSource();

        public string Title { get => _Title; set => SetProperty(ref _Title, value); }

        public string V => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

        public bool DesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public bool Busy { get => _Busy; set => SetProperty(ref _Busy, value); }

        public int Progress { get => _Progress; set => SetProperty(ref _Progress, value); }

        public bool ProgressIndeterminate { get => _ProgressIndeterminate; set => SetProperty(ref _ProgressIndeterminate, value); }

        public string? Messages { get => _Messages; set => SetProperty(ref _Messages, value); }

        public string? Errors
        {
            get => _Errors;
            set
            {
                if (SetProperty(ref _Errors, value))
                {
                    ErrorShow = !string.IsNullOrEmpty(value);
                }
            }
        }

        public string? ErrorImg { get => _ErrorImg; set => SetProperty(ref _ErrorImg, value); }

        public bool ErrorShow { get => _ErrorShow; set => SetProperty(ref _ErrorShow, value); }

        /// <summary>
        /// Clears the texts and gives a fresh _CancelToken for the next run.
        /// </summary>
        public Task Reset()
        {
            Messages = "";
            Errors = "";
            ErrorImg = null;
            _CancelToken = new CancellationTokenSource();
            return Task.CompletedTask;
        }

        public virtual void ViewLoaded()
        {
        }

        public virtual void ViewClosing(CancelEventArgs e)
        {
        }
    }
}
