// Stand-in for the host's client library: the start-up, system information, clock, container and
// licensing pieces that the mtc program calls.
using System;
using System.Collections.Generic;
using System.IO;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.TimeProviders
{
    public class Clock
    {
        private readonly TimeProvider _timeProvider;

        public Clock(TimeProvider timeProvider)
        {
            _timeProvider = timeProvider;
        }

        public static Clock System { get; } = new(TimeProvider.System);

        public DateTimeOffset Now() => _timeProvider.GetLocalNow();
    }
}

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public abstract class SystemInfo
    {
        protected SystemInfo(DateTimeOffset startTime, string[] args)
        {
            StartTime = startTime;
            Args = args;
        }

        public static SystemInfo Current { get; set; }

        public DateTimeOffset StartTime { get; }

        public string[] Args { get; }
    }
}

namespace ManicTime.Shared.Linux.SystemInformation
{
    public class LinuxSystemInfo(DateTimeOffset startTime, string[] args) : SystemInfo(startTime, args);
}

namespace Oblatix.ManicTime.Shared.Startup
{
    public static class StartupHandler
    {
        /// <summary>
        /// The start-up services: the log writer of &lt;LogsDir&gt;/&lt;name&gt;.log, which the application
        /// log is joined to.
        /// </summary>
        public static ServiceProvider OnAppSettingsInitialized(GlobalAppSettings appSettings, string[] args, string name)
        {
            var services = new ServiceCollection();
            services.AddSingleton(new FileLoggerWriter(Path.Combine(appSettings.GetSnapshot().LogsDir(), name + ".log")));
            var serviceProvider = services.BuildServiceProvider();
            ApplicationLog.Writer = serviceProvider.GetRequiredService<FileLoggerWriter>().WriteLine;
            return serviceProvider;
        }

        public static void OnServicesConfigured(IServiceProvider serviceProvider)
        {
            // The stand-in has no host services to start.
        }
    }
}

namespace Oblatix.ManicTime.Shared.Ioc.Autofac
{
    public static class ClientCoreRegistration
    {
        public static void RegisterClientCore(this ContainerBuilder builder, GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter)
        {
            builder.RegisterInstance(appSettings);
            builder.RegisterInstance(fileLoggerWriter);
        }
    }
}

namespace ManicTime.Client.Web
{
    public static class WebClientSourcesExtensions
    {
        public static void AddWebClientSources(this GlobalAppSettings appSettings, Func<IEnumerable<string>> sources)
        {
            // The stand-in has no web client to hand sources to.
        }
    }

    /// <summary>
    /// Stands for data the host hides from a reader: it gives nothing.
    /// </summary>
    public class Rd
    {
        public IEnumerable<string> G() => [];
    }
}

namespace ManicTime.Client.Licensing
{
    public class License
    {
    }

    public enum LicenseType
    {
    }

    public interface ILR
    {
        License Get();
        License Get(IGlobalAppSettingsSnapshot snapshot);
        LicenseType? GetLicenseType();
        LicenseType? GetLicenseType(IGlobalAppSettingsSnapshot snapshot);
        string GetLicenseString();
        string GetLicenseString(IGlobalAppSettingsSnapshot snapshot);
    }
}
