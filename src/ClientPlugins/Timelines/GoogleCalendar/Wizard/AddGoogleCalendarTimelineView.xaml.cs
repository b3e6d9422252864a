/*
 * Code-behind for a wizard view whose constructor only loads the controls declared in its markup.
 */
using Finkit.ManicTime.Client.Main.Views;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            // Builds the markup's controls; without this call the view stays empty.
            InitializeComponent();
        }
    }
}
