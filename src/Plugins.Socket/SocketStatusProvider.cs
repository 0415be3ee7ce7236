/*
 * Reports a browser window's privacy status from the private flag its extension last sent: true
 * becomes Private and false becomes Public. When no message is cached, or the message carries no
 * flag, it returns null and states no status.
 */
using System.Diagnostics.CodeAnalysis;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{    
    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Low)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            return DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId) switch
            {
                true => ApplicationStatus.Private,
                false => ApplicationStatus.Public,
                _ => default(ApplicationStatus?)
            };
        }
    }
}
