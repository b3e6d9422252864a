// Stand-in for the host desktop program's settings: a name/value store whose snapshots plug-ins read,
// with the day-start shift (setting DayStartShift, in hours) and the day helpers built on it.
// A day is an int: days since 0001-01-01; with shift s, day d runs from date(d)+s to date(d+1)+s.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string name);
        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly object syncLock = new object();
        private readonly string dataDir;
        private Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(string scope = null, bool includeDefaults = false)
        {
            lock (syncLock)
                return new Snapshot(new Dictionary<string, string>(values), dataDir);
        }

        /// <summary>
        /// Stores the value and publishes a new snapshot to every subscriber.
        /// </summary>
        public void Set(string name, string value)
        {
            Action<IGlobalAppSettingsSnapshot>[] toNotify;
            lock (syncLock)
            {
                values = new Dictionary<string, string>(values) { [name] = value };
                toNotify = subscribers.ToArray();
            }
            var snapshot = GetSnapshot();
            foreach (var subscriber in toNotify)
                subscriber(snapshot);
        }

        public IDisposable SafeSubscribe<T>(Action<T> onChanged) where T : IGlobalAppSettingsSnapshot
        {
            Action<IGlobalAppSettingsSnapshot> subscriber = s => onChanged((T)s);
            lock (syncLock)
                subscribers.Add(subscriber);
            return new Subscription(() => { lock (syncLock) subscribers.Remove(subscriber); });
        }

        private sealed class Subscription : IDisposable
        {
            private Action dispose;
            public Subscription(Action dispose) => this.dispose = dispose;
            public void Dispose()
            {
                dispose?.Invoke();
                dispose = null;
            }
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, string> values;
            private readonly string dataDir;

            public Snapshot(Dictionary<string, string> values, string dataDir)
            {
                this.values = values;
                this.dataDir = dataDir;
            }

            public string DataDir() => dataDir;

            /// <summary>
            /// Converts the stored text to T; a missing setting gives default(T).
            /// </summary>
            public T Get<T>(string name)
            {
                if (!values.TryGetValue(name, out var text) || text == null)
                    return default;
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftingExtensions
    {
        public const string DayStartShiftSettingName = "DayStartShift";

        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            TimeSpan.FromHours(snapshot.Get<double?>(DayStartShiftSettingName) ?? 0);

        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => new DateTime(day * TimeSpan.TicksPerDay) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => (day + 1).AsStartDateTime(dayStartShift);

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        public const string DateTimeFormatString = "g";

        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;

        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}
