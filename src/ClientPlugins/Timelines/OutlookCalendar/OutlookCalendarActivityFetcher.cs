/*
 * Lists a calendar timeline's Outlook events one day at a time, newest day first, for an
 * activity-browsing caller. Each day is bounded by the configured day-start shift and queried
 * separately through OutlookCalendarImporter.GetEvents. The timeline entity factory builds the
 * group and activity objects for that timeline. Results are produced lazily, so nothing is read
 * from settings or Outlook until the sequence is enumerated.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.DayStartShifting;

    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings      globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings     = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
            Timeline            timeline,
            int                 startDate,
            int                 endDate,
            string              query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once, when enumeration starts, so every day in the range uses the
            // same day boundaries even if the setting changes during iteration.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // Walks backwards so older days come later. For example, startDate 3 and endDate 5
            // query days 5, 4, 3 in that order. If startDate is greater than endDate, nothing is
            // yielded.
            for (var day = endDate; day >= startDate; day--)
            {
                // The cast fails with InvalidCastException for any other timeline type, but only
                // once a day is actually enumerated.
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                var activities              = OutlookCalendarImporter.GetEvents(
                                                                                outlookCalendarTimeline.OutlookCalendars,
                                                                                outlookCalendarTimeline.UseCategories,
                                                                                () => this.timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                                                                () => this.timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                                                                day.AsStartDateTime(dayStartShift),
                                                                                day.AsEndDateTime(dayStartShift),
                                                                                dayStartShift);
                // Sorting within each day, combined with the backward day loop, gives a stream
                // ordered by descending end time across the whole range.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
