/*
 * Registers the Exchange calendar timeline with the host when the host constructs the plugin, and
 * holds no state after that. It registers the timeline type and a factory for new timeline
 * instances, and ties the add-timeline view model, the activity fetcher and the day view loader to
 * the same timeline type name. It also registers the source type shown when a user adds a
 * timeline.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Client.Views.DayView;
using System;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string ExchangeCalendarPluginName = "ManicTime.Plugin.ExchangeCalendar.Name";

    /// <summary>
    /// All dependencies arrive through the constructor, and every registration happens here.
    /// </summary>
    public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // The display name is passed as a delegate, so the translation is looked up each time the
        // name is read; allowing multiple instances lets a user add more than one Exchange
        // calendar timeline.
        var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(ExchangeCalendarPluginName))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Each new timeline gets this timeline type, the source type name and a display name taken
        // from the type's default name.
        timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
            new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                "ExchangeCalendar", x => x.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            exchangeCalendarActivityFetcher);

        // The source name and menu description are also passed as translation delegates, so they
        // are looked up when read rather than at registration.
        sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Source.Name"), true)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Exchange.ico")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Source.PluginMenu")));

        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
    }
}
