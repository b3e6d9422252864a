/*
 * Supplies timeline activities from Google Calendar events, one day at a time. Enumerate walks the
 * day range from newest to oldest and asks the importer for each day's events, using day bounds
 * moved by the configured day-start shift. Sorting each day by end time, newest first, makes the
 * whole sequence run backwards in time. As an iterator it fetches a day only when the consumer
 * reaches it.
 */
using Finkit.ManicTime.Client.Plugins;

using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

using ManicTime.GoogleCalendar;

using System;

using Finkit.ManicTime.Common;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Read once, before the first day is fetched, so every day in the range uses this same
            // shift.
            var dayStartShift =
                globalAppSettings
                    .GetSnapshot()
                    .GetDayStartShift();

            // endDate is exclusive: startDate 10 and endDate 13 give days 12, 11, 10, and nothing
            // is yielded if endDate is not above startDate.
            for (var date = endDate - 1; date >= startDate; date--)
            {
                // The timeline must be a GoogleCalendarTimeline or the cast throws; the factories
                // let the importer create groups and activities tied to this timeline.
                var events = googleCalendarImporter.GetEvents(
                    ((GoogleCalendarTimeline)timeline).TimelineKey,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    date.AsStartDateTime(dayStartShift),
                    date.AsEndDateTime(dayStartShift));

                foreach (var activity in events
                             .OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
