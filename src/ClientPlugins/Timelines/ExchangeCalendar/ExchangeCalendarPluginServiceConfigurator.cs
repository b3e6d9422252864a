using System.Runtime.CompilerServices;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Configures services for the Office 365 Calendar plugin in the ManicTime client application.
    /// </summary>
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// The registered timeline type, so the wizard creates its timelines through the
        /// registered factory.
        /// </summary>
        public const string ExchangeCalendarSourceId = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

        /// <summary>
        /// Update interval in seconds when the wizard's field is left empty.
        /// </summary>
        public const int DefaultFetchInterval = 300;

        /// <summary>
        /// Timeline property keys of the password login's user; the importer reads the user name
        /// under the same key.
        /// </summary>
        public const string ExchangeCalendarUserEmailId = "ExchangeUserEmail";
        public const string ExchangeCalendarUserNameId = "ExchangeUserName";

        /// <summary>
        /// Configures the Office 365 Calendar services.
        /// </summary>
        /// <param name="services">The service collection.</param>
        public void ConfigureServices(IServiceCollection services)
        {
            // Authentication, credentials and the data services are singletons, so the token cache
            // bytes held by Office365Authentication and the stored credentials are shared by every
            // timeline and caller in the process.
            ServiceCollectionServiceExtensions.AddSingleton<Office365Authentication>(services);
            ServiceCollectionServiceExtensions.AddSingleton<Office365Credentials>(services);
            ServiceCollectionServiceExtensions.AddSingleton<ExchangeCalendarDayViewLoader>(services);
            ServiceCollectionServiceExtensions.AddSingleton<ExchangeCalendarActivityFetcher>(services);
            // Transient so each opening of the add-source wizard gets a fresh view model instead
            // of one carrying state left from a previous run.
            ServiceCollectionServiceExtensions.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>(services);
            ServiceCollectionServiceExtensions.AddSingleton<DataAccessApi>(services);
            ServiceCollectionServiceExtensions.AddSingleton<Office365CalendarService>(services);
        }
    }
}
