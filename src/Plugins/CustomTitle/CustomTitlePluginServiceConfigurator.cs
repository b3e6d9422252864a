/*
 * Registers the plugin's services. One jump-list retriever is built and passed into one title
 * retriever, and both instances are registered as singletons.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
	private readonly PluginContext pluginContext;

	public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
	{
		this.pluginContext = pluginContext;
	}

	public void ConfigureServices(IServiceCollection services)
	{
		var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
		CustomTitleRetreiver customTitleRetreiver = new(this.pluginContext.AssemblyDir, this.pluginContext.ContentDir, jumpListRecentFileRetriever);

		services.AddSingleton(jumpListRecentFileRetriever);
		services.AddSingleton(customTitleRetreiver);

		// The same instance is exposed under IDocumentRetreiver, so consumers of that interface
		// share its state with the plugin.
		services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
	}
}
