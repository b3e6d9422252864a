/*
 * Registers the calendar timeline with the host when the plugin loads. The constructor receives
 * its collaborators by injection and builds one timeline type. Under the same type name it then
 * registers a timeline factory, an entity factory, the add-timeline wizard model factory, the
 * activity fetcher, a source type with a help topic, and the day view loader. The configurator
 * adds the loader, fetcher and wizard model to the service collection so they can be injected into
 * that constructor.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Marks this class for discovery as a plugin; its constructor registers the timeline type and
    /// the services that the configurator below provides.
    /// </summary>
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string DisplayNameTranslationKey="ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// Source and timeline type names hold the same string; every registration below is keyed
        /// by TimelineTypeName.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name is a lambda, so the translator is asked each time it is needed
            // rather than once here; several instances of this timeline may exist.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                    () => translator.GetTranslation(DisplayNameTranslationKey))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline shares the registered type, takes the source type name as its type
            // name, and gets its display name from the type's default.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
                new OutlookCalendarTimeline(timelineType, SourceTypeName, "OutlookCalendar",
                    x => x.TimelineType.GetDefaultDisplayName()));

            // Entities stored on this timeline are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);

            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);

            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                    () => translator.GetTranslation(DisplayNameTranslationKey), true)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        }
    }


    /// <summary>
    /// Creates service registrations.
    /// </summary>
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        /// <inheritdoc />
        public void ConfigureServices(IServiceCollection services)
        {
            // ViewLoader.
            services.AddSingleton<OutlookCalendarDayViewLoader>();

            // ActivityFetcher.
            services.AddSingleton<OutlookCalendarActivityFetcher>();

            // Wizard page, transient so each opening starts fresh.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
