/*
 * Holds the code-behind for the wizard view, which only loads its XAML, and a bindable row item
 * pairing a calendar folder with a checked flag. The item raises PropertyChanged only when a
 * setter receives a different value, so bindings are not refreshed when the same value is assigned
 * again.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;


namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }

    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool isChecked;
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;

                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }
        private OutlookCalendarFolder outlookCalendarFolder;
        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => outlookCalendarFolder;
            set
            {
                // Uses reference equality unless the folder type overloads ==, so assigning the
                // same instance is ignored.
                if (outlookCalendarFolder == value)
                    return;

                outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged invoke the event without a null
        /// check, even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
