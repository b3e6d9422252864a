using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor;

public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
{
	#region Overrides of IServiceConfigurator
	public void ConfigureServices(IServiceCollection services)
	{
        // Registered as a singleton under IDocumentRetreiver, so the tracker shares one retriever
        // instance.
        services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
	}
	#endregion
}
