using System;
using System.Linq;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Office365Calendar;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE passwordProtection;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(
			ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalendarService,
            IPE passwordProtection,
            GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
            this.office365CalendarService= office365CalendarService;
            this.credentials= credentials;
            this.passwordProtection= passwordProtection;
            this.globalAppSettings= globalAppSettings;
		}


		/// <summary>
		/// Returns at once. The callback runs later on a worker thread, so callers must marshal
		/// back to the UI thread themselves.
		/// </summary>
		public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(
                () =>
                {
                    // Each timeline is reported through its own callback; a failing timeline is
                    // reported with a null result and its exception, and the rest still load.
                    try
                    {
                        var timelines = timelinesWithTimestamps.Select(a => a.Key).ToList();
      
                        // The whole requested range is passed on, time of day included.
                        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

						// One service call per timeline; an empty dictionary makes no calls and
						// no callbacks.
						foreach(var timeline in timelines)
						{
                            try
                            {
                                var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;

                                //Create a default group that should be used instead of missing parents.
                                //It is passed in a Func so that group should not actually be created 
                                //if it isn't used afterwards.
                                Func<Group> defaultGroup = () => timelineEntityFactory.Create<Group>(timeline);

                                //Create a default activity that should be passed to the importer
                                //to be filled out with the data from the plugin's result.
                                Func<Activity> defaultActivity = () => timelineEntityFactory.Create<Activity>(timeline);

                                // The timeline's own token goes into the shared credentials first.
                                if (exchangeCalendarTimeline.AccessToken != null)
                                    credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

                                Activity[] activities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, defaultGroup, defaultActivity,
                                    fromLocalTime, toLocalTime, office365CalendarService, passwordProtection.Decrypt, dayStartShift);

                                onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { [timeline] = new DayViewLoadResult(activities, Array.Empty<Folder>(), null) }, null);
                            }
                            catch (Exception e)
                            {
                                onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { [timeline] = null }, e);
                            }
						}
                    }
                    catch (Exception e)
                    {
                        // Reached only when the timelines cannot be read or a callback throws.
                        onLoadComplete(null, e);
                    }
                });
        }
    
    }
}
