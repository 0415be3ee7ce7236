// Stand-in for the tracker host's plug-in API: what a tracker plug-in implements and is handed.
using System;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>
    /// Created by the host for each plug-in, which adds its services to the host's collection.
    /// </summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    /// <summary>
    /// Tells the host the status of a window, for instance that a browser window is private.
    /// </summary>
    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public enum DocumentCacheOption
    {
        FindOnce
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentName { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// The active window the host asks about.
    /// </summary>
    public class ApplicationInfo
    {
        public string WindowTitle { get; set; }
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string Product { get; set; }
        public string Filename { get; set; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Public,
        Private
    }

    public enum ApplicationStatusPriority
    {
        Low
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }
}
