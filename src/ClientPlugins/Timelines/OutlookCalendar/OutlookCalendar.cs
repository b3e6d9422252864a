/*
 * Defines a timeline whose settings live in the base timeline's Properties dictionary: a list of
 * selected calendars, each with a name, color and id, and a flag for using categories. When a
 * stored value is missing, each getter writes a default back through its own setter, so later
 * reads return that same stored value.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (outlookCalendars == null)
                {
                    // Storing the new list through the setter means items a caller adds to the
                    // returned list are kept in Properties.
                    outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
                }

                return outlookCalendars;
            }
            set => Properties["OutlookCalendars"] = value;
        }

        public bool UseCategories
        {
            get
            {
                var nullableBool = GetPropertyValueOrDefault<bool?>("UseCategories");
                if (nullableBool == null)
                {
                    // A missing flag is treated as true and saved, so categories are used until
                    // turned off.
                    UseCategories = true;
                    return true;
                }


                return nullableBool.GetValueOrDefault();
            }
            set => Properties["UseCategories"] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
