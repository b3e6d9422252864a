/*
 * Registers FileExplorerRetriever as the IDocumentRetreiver implementation in the dependency
 * injection service collection.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.FileExplorer
{
    public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // AddSingleton makes the container build one FileExplorerRetriever on first request
            // and share it for the container's lifetime.
            services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
        }
    }
}
