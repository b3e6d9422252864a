using System;
using System.Collections;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE iPE;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.office365CalendarService = office365CalenderService;
            this.credentials = credentials;
            this.iPE = iIpe;
            this.globalAppSettings = globalAppSettings;
        }


        /// <summary>
        /// Runs lazily: nothing is fetched until the caller starts enumerating, and the fetch runs
        /// again on each new enumeration.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {		
            // Passed as a factory so a group is created only when the service calls it, tied to
            // this timeline.
            var defaultGroup = new Func<Group>(() => timelineEntityFactory.Create<Group>(timeline));

            var defaultActivity = new Func<Activity>(() => timelineEntityFactory.Create<Activity>(timeline));

            // OrderByDescending buffers the whole result before the first activity is yielded, so
            // the newest end time comes first. Ties keep the service's order because the sort is
            // stable.
            IEnumerable<Activity> activities = office365CalendarService.GetEventDataByDate(startDate, endDate, query, globalAppSettings.FirstDayOfWeek, timeline.Id.ToString(), defaultActivity, defaultGroup, defaultNodeBehavior).OrderByDescending(a => a.EndTime);

            foreach (var activity in activities)
                yield return activity;
        }
    }
}
