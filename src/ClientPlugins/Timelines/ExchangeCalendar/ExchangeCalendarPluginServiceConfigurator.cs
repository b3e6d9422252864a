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
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            // Transient so each opening of the add-source wizard gets a fresh view model instead
            // of one carrying state left from a previous run.
            services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<Office365CalendarService>();
        }
    }
}
