/*
 * Registers VisioRetriever with the dependency injection container as the IDocumentRetreiver
 * implementation, so the tracker can obtain it through that interface.
 */
using ManicTime;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Visio
{
    public class VisioPluginServiceConfigurator : IServiceConfigurator
    {
        #region IServiceConfigurator Members

        public void ConfigureServices(IServiceCollection services)
        {
            // Singleton lifetime means the container hands out one shared VisioRetriever instance.
            services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
        }

        #endregion
    }
}
