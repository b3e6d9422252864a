// Stand-in for the host desktop program's wizard and view layer (WPF): the wizard page base, its
// state, commands, message boxes and the views' base control. It builds everywhere and runs only
// where WPF does.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Views
{
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public System.Collections.Generic.List<Timeline> AddedTimelines { get; } = new();
        public System.Collections.Generic.List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool isRefreshing;
        private bool showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<Finkit.ManicTime.Client.Main.Views.MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public Window WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => isRefreshing;
            set { isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => showCancelButton;
            set { showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(Finkit.ManicTime.Client.Main.Views.MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute = true;

        public DelegateCommand(Action execute) => this.execute = execute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => canExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class ViewHelper
    {
        public static void ShowMessage(Window owner, string title, string message, MessageButtons buttons) =>
            MessageBox.Show(owner, message, title, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);

        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(owner, error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public class ViewControl : System.Windows.Controls.UserControl
    {
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
