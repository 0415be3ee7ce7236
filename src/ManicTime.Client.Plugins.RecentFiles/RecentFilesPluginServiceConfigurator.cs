/*
 * Registers a single shared RecentFilesRetriever as the document retriever through dependency
 * injection.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Plugins.RecentFiles;

public class RecentFilesPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver>(new RecentFilesRetriever());
    }
}
