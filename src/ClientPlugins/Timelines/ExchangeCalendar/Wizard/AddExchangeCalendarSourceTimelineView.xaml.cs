using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            // Builds the controls declared in the XAML; it must run before any of them is used.
            InitializeComponent();
        }
    }
}
