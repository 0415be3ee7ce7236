// Does the tracker host's part for the plug-ins: each line of standard input is a window,
// "process name<TAB>process id<TAB>window title", and each registered retriever answers for it.
using System;
using System.Linq;
using ManicTime.Client.Plugins.RecentFiles;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection();
IServiceConfigurator[] configurators = [new RecentFilesPluginServiceConfigurator()];
foreach (var configurator in configurators)
    configurator.ConfigureServices(services);
using var provider = services.BuildServiceProvider();
var retrievers = provider.GetServices<IDocumentRetreiver>().ToArray();

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split('\t');
    var application = new ApplicationInfo
    {
        ProcessName = parts[0],
        ProcessId = parts.Length > 1 && int.TryParse(parts[1], out var id) ? id : null,
        WindowTitle = parts.Length > 2 ? parts[2] : null
    };
    foreach (var retriever in retrievers)
    {
        var document = retriever.GetDocument(application);
        Console.WriteLine(document == null
            ? $"{retriever.GetType().Name}: no document"
            : $"{retriever.GetType().Name}: {document.DocumentName} | {document.DocumentGroupName} | {document.DocumentType}");
    }
}
