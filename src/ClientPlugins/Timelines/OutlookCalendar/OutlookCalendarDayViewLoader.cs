/*
 * Loads Outlook calendar events for the day view on a background work item and reports results
 * through a callback. Each timeline's events for the requested local time range are fetched
 * separately. Each timeline is reported in its own one-entry dictionary, so the callback runs once
 * per timeline rather than once per load. The timestamp values in the input dictionary are not
 * used; only its keys are read.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Finkit.ManicTime.Client.Views.DayView;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.DayStartShifting;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Logging;

    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings      globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings     = globalAppSettings;
        }

        public void BeginLoad(
            Dictionary<Timeline, object>                                                 timelinesWithTimestamps,
            DateTime                                                                     fromLocalTime,
            DateTime                                                                     toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>?, Exception?>                 onLoadComplete)
        {
            // BeginLoad returns immediately. onLoadComplete is invoked from the worker thread, not
            // the caller's.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // The inner try isolates failures, so one timeline that throws is reported and
                    // the loop moves on to the next.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                            // The snapshot is taken per timeline, so timelines later in the loop
                            // see a changed setting.
                            var dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
                            var activities    = OutlookCalendarImporter.GetEvents(
                                                                                  outlookCalendarTimeline.OutlookCalendars,
                                                                                  outlookCalendarTimeline.UseCategories,
                                                                                  () => this.timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                                                                  () => this.timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                                                                  fromLocalTime,
                                                                                  toLocalTime,
                                                                                  dayStartShift);
                            // Sends this timeline's activities with an empty second collection and
                            // a null third value.
                            onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { [timeline] = new(activities, [], null) }, null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // On failure, the timeline maps to a null result and the exception is
                            // passed alongside it.
                            onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { [timeline] = null! }, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Reached only if something escapes the inner handler, such as the callback
                    // throwing inside the inner catch. Every timeline is then reported as null,
                    // including ones already delivered, so callers can see the same timeline
                    // twice.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(timeline => timeline, _ => null as DayViewLoadResult)!, ex);
                }
            });
        }
    }
}
