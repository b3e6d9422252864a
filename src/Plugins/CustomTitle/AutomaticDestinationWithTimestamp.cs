/*
 * Pairs an automatic jump-list destination with a timestamp; both are set once in the constructor
 * and exposed as read-only properties.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        public AutomaticDestination AutomaticDestination { get; }

        public DateTime Timestamp { get; }

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            AutomaticDestination = automaticDestination;
            Timestamp = timestamp;
        }
    }
}
