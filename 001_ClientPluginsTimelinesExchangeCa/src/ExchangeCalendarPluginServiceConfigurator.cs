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
