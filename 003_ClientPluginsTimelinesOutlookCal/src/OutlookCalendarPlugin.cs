using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Processes.Cleaners;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Marks this class for discovery as a plugin; registrations come from the configurator below.
    /// </summary>
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string DisplayNameTranslationKey="ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// Source and timeline type share one name string; keep both in step with what stored
        /// timelines were saved under, or existing ones stop matching.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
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
        }
    }
}
