/*
 * Stores two settings for a timeline in the inherited Properties dictionary under string keys: an
 * integer group color and an array of strings to show. Each getter reads its value back through
 * GetPropertyValueOrDefault, and the constructor only passes its arguments to the base class.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get
            {
                return this.GetPropertyValueOrDefault<int>("GroupColor");
            }
            set
            {
                // The setter and getter must use the same key, or a value that is set will not be
                // read back.
                this.Properties["GroupColor"] = value;
            }
        }

        public string[] CalendarsToShow
        {
            get
            {
                return this.GetPropertyValueOrDefault<string[]>("CalendarsToShow");
            }
            set
            {
                this.Properties["CalendarsToShow"] = value;
            }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
