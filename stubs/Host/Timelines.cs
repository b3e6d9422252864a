// Stand-in for the host desktop program's timeline model: timelines, their types, groups, activities
// and folders, and the registries that plug-ins fill. One class, TimelineRegistry, serves the
// registries and factories together, and the example and tests read what was registered from it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(string spec, string name, Func<string> getDisplayName)
        {
            Spec = spec;
            Name = name;
            this.getDisplayName = getDisplayName;
        }

        public string Spec { get; }
        public string Name { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            SourceTypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string GenericTypeName { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey { get; set; }
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public ConcurrentDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public string GetDefaultDisplayName() => getDefaultDisplayName(this);

        /// <summary>
        /// A property loaded from a file is a JsonElement and is converted to T here.
        /// </summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            if (value is JsonElement element)
                return element.ValueKind == JsonValueKind.Null ? default : element.Deserialize<T>();
            return default;
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity);
    }

    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private int nextGroupId;

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> WizardFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => TimelineFactories[timelineTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity) => EntityFactories[timelineTypeName] = createActivity;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) => WizardFactories[timelineTypeName] = createViewModel;
        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher activityFetcher) => ActivityFetchers[timelineTypeName] = activityFetcher;
        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader dayViewLoader) => DayViewLoaders[timelineTypeName] = dayViewLoader;

        public Timeline Create(string timelineTypeName, string genericTypeName) => TimelineFactories[timelineTypeName]();

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return new Group { GroupId = Interlocked.Increment(ref nextGroupId) } as T;
            if (typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TimelineType.Name, out var createActivity))
                return createActivity() as T;
            return Activator.CreateInstance<T>();
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public int GroupId { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    public enum DefaultNodeBehavior
    {
        Default
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string genericTypeName);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        private readonly Func<string> getDisplayName;

        public SourceType(string name, Func<string> getDisplayName, bool allowMultipleInstances)
        {
            Name = name;
            this.getDisplayName = getDisplayName;
            AllowMultipleInstances = allowMultipleInstances;
        }

        public string Name { get; }
        public bool AllowMultipleInstances { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }
        public string DisplayName => getDisplayName();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher activityFetcher);
        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader dayViewLoader);
    }

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, Finkit.ManicTime.Plugins.DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, IEnumerable<Folder> folders, IEnumerable<Group> groups)
        {
            Activities = activities;
            Folders = folders;
            Groups = groups;
        }

        public IEnumerable<Activity> Activities { get; }
        public IEnumerable<Folder> Folders { get; }
        public IEnumerable<Group> Groups { get; }
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        public System.Threading.Tasks.Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp++;
            return System.Threading.Tasks.Task.FromResult(timeline);
        }
    }
}
