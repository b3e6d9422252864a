using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// One calendar in the wizard list; IsChecked is its bound checkbox state.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Equal values raise nothing, so bindings writing back the same value cause no
                // further notifications.
                if (isChecked == value)
                    return;

                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public string Summary { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public Brush BackgroundColor { get; set; }

        /// <summary>
        /// The empty handler keeps PropertyChanged non-null, so OnPropertyChanged needs no null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
