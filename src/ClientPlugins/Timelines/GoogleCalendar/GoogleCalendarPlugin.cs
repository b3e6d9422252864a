/*
 * Registers the Google Calendar timeline type with the host application and sets up the services
 * it needs. When the plugin class is constructed with its dependencies, it registers the following
 * under one type name: the timeline type, which allows multiple instances, a timeline factory, an
 * entity factory, the add-timeline view model factory, the activity fetcher, the source type with
 * its help topic, and the day-view loader. The configurator places the calendar service, importer,
 * loader and fetcher in the container as singletons. As a result, the loader handed to the plugin
 * and the importer it uses share one calendar service.
 */
using System;
using System.IO;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Holds the names that identify this plugin's source, timeline type and display name key, and
/// registers the timeline type with its factories and services when constructed.
/// </summary>
[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source type name and the timeline type name hold the same string but act as keys in
    /// separate registries.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    /// <summary>
    /// The key is resolved through the translator each time a display-name delegate below runs, not
    /// once at registration.
    /// </summary>
    private const string PluginNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // Allowing multiple instances lets the user add more than one Google Calendar timeline.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                () => translator.GetTranslation(PluginNameKey))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Each call builds a new timeline whose default display name comes from the registered
        // timeline type.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
            new GoogleCalendarTimeline(timelineType, SourceTypeName, "GoogleCalendar",
                x => x.TimelineType.GetDefaultDisplayName()));

        // Entities created for this timeline type are SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);

        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                () => translator.GetTranslation(PluginNameKey), true)
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
    }
}

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    /// <summary>
    /// The plugin context is kept only so ConfigureServices can locate the plugin's content folder.
    /// </summary>
    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // The sign-in tokens of every timeline are kept in one key folder, by timeline key.
        services.AddSingleton(new GoogleCalendarService(Path.Combine(pluginContext.ContentDir, "Keys")));
        // One importer and one loader serve every timeline, since they hold no per-timeline state
        // and receive the timeline key on each call.
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so each opening of the wizard gets a fresh page and a fresh timeline key.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
