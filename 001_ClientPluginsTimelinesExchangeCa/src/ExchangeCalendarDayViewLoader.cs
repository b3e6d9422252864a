using System;
using System.Linq;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Office365Calendar;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE iPE;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(
			ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
            this.office365CalendarService= office365CalenderService;
            this.credentials= credentials;
            this.iPE= iIpe;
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
                    // Every exception, including one from the fetch, goes to the callback with a
                    // null result instead of escaping the worker thread.
                    try
                    {
                        var timelines = timelinesWithTimestamps.Select(a => a.Key).ToList();
      

                        // Only the dates are kept, so the time of day in both bounds is dropped
                        // before the range is passed on.
                        var startDate = fromLocalTime.Date;
                        var endDate = toLocalTime.Date;

                  
						// An empty query is passed for every timeline.
						var query = "";
						
						// One service call per timeline; an empty dictionary makes no calls and
						// reports an empty result.
						foreach(var timeline in timelines)
						{
			           
                            //Create a default group that should be used instead of missing parents.
                            //It is passed in a Func so that group should not actually be created 
                            //if it isn't used afterwards.
                            Func<Group> defaultGroup = () => timelineEntityFactory.Create<Group>(timeline);

                            //Create a default activity that should be passed to parser 
                            //to be filled out with the data from the plugin's result.
                            Func<Activity> defaultActivity = () => timelineEntityFactory.Create<Activity>(timeline);

                            //Parse activity data and construct structure based on grammar
                            IEnumerable<Activity> activitiesdata = office365CalendarService.GetEventDataByDate(getDateFromDateTime(startDate),getDateFromDateTime(endDate), query, globalAppSettings.FirstDayOfWeek, timeline.Id.ToString(), defaultActivity, defaultGroup, default(DefaultNodeBehavior));

						}

                        // Each timeline maps to a null DayViewLoadResult; the fetched activities
                        // are not placed in the result.
                        var result = timelines.ToDictionary(t => t, t => (DayViewLoadResult)null);
                        // Called with a null exception on success; on failure the catch below
                        // calls it once with a null result.
                        onLoadComplete(result, null);
                    }
                    catch (Exception e)
                    {
                        onLoadComplete(null, e);
                    }
                });
        }
    
    }
}
