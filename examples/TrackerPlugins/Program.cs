// Does the tracker host's part for the plug-ins: each line of standard input is a window,
// "process name<TAB>process id<TAB>window title", and each registered retriever and status provider
// answers for it. It reads until standard input ends, so browsers can send pages meanwhile.
using System;
using System.Linq;
using ManicTime.Client.Plugins.RecentFiles;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Logging;
using Plugins.Socket;

ApplicationLog.Writer = Console.Error.WriteLine;

var services = new ServiceCollection();
IServiceConfigurator[] configurators = [new RecentFilesPluginServiceConfigurator(), new SocketPluginServiceConfigurator()];
foreach (var configurator in configurators)
    configurator.ConfigureServices(services);
using var provider = services.BuildServiceProvider();
var retrievers = provider.GetServices<IDocumentRetreiver>().ToArray();
var statusProviders = provider.GetServices<IApplicationStatusProvider>().ToArray();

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
    foreach (var statusProvider in statusProviders)
    {
        var status = statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId }, 0);
        Console.WriteLine($"{statusProvider.GetType().Name}: {status?.ToString() ?? "no status"}");
    }
}
