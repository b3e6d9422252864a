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
using Finkit.ManicTime.Shared.DayStartShifting;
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
        private readonly IPE passwordProtection;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalendarService,
            IPE passwordProtection,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.office365CalendarService = office365CalendarService;
            this.credentials = credentials;
            this.passwordProtection = passwordProtection;
            this.globalAppSettings = globalAppSettings;
        }


        /// <summary>
        /// Runs lazily: nothing is fetched until the caller starts enumerating, and the fetch runs
        /// again on each new enumeration. Days are read one at a time, newest first, from
        /// endDate - 1 down to startDate.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {		
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;

            // Passed as a factory so a group is created only when the importer calls it, tied to
            // this timeline.
            var defaultGroup = new Func<Group>(() => timelineEntityFactory.Create<Group>(timeline));

            var defaultActivity = new Func<Activity>(() => timelineEntityFactory.Create<Activity>(timeline));

            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // The timeline's own token goes into the shared credentials first.
            if (exchangeCalendarTimeline.AccessToken != null)
                credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

            for (var date = endDate - 1; date >= startDate; date--)
            {
                // OrderByDescending buffers the day before its first activity is yielded, so the
                // newest end time comes first. Ties keep the importer's order because the sort is
                // stable.
                IEnumerable<Activity> activities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, defaultGroup, defaultActivity,
                    date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift), office365CalendarService, passwordProtection.Decrypt, dayStartShift).OrderByDescending(a => a.EndTime);

                foreach (var activity in activities)
                    yield return activity;
            }
        }
    }
}
