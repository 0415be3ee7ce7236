/*
 * Entry point of the Linux mtc tool. It parses the arguments, adds console and log outputs, builds
 * the app settings and an Autofac container, then resolves CommandFactory and runs the named
 * command, defaulting to help. A ProcessStartInfo returned by the command is started afterwards.
 * Failures during setup and the run are logged and reported with the log file path, and the outer
 * catch prints anything that escapes, including failures of that handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Startup;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.TimeProviders;
using ManicTime.Client.Mtc.Linux.Commands;
using ManicTime.Client.Mtc.Linux.Outputs;
using ManicTime.Client.Web;
using ManicTime.Shared.Linux.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Mtc.Linux
{
    class Program
    {
        /// <summary>
        /// Captured when the class initializes, before Main runs, and passed to LinuxSystemInfo.
        /// </summary>
        private static readonly DateTimeOffset ApplicationStartTime = Clock.System.Now();

        static void Main(string[] args)
        {
            try
            {
                string name = "Mtc";
                var startupArgs = new MtcStartupArguments(args);

                // Declared outside the try so the catch can show the log path, but only once the
                // settings exist.
                GlobalAppSettings appSettings = null;

                try
                {
                    Output.WriteLine();
                    Output.Outs.Add(new ConsoleOutput());

                    SystemInfo.Current = new LinuxSystemInfo(ApplicationStartTime, args);

                    Output.Outs.Add(new ApplicationLogOutput());

                    appSettings = new GlobalAppSettings();
                    ClientAppSettingsDefaults.SetClientDefaults(appSettings);

                    appSettings.AddWebClientSources(() => new Rd().G());

                    // The default data directory is 'manictime' under ApplicationData, which .NET
                    // maps to ~/.config on Linux when XDG_CONFIG_HOME is unset.
                    appSettings.Defaults = appSettings.Defaults
                        .Update("paths.dataDir", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "manictime"));

                    // The using block keeps sp alive while the command and any process start run,
                    // and disposes it afterwards.
                    using (var sp = StartupHandler.OnAppSettingsInitialized(appSettings, args, name))
                    {
                        // Passing this assembly lets its Autofac modules register the command
                        // types and CommandFactory.
                        var serviceProvider = ConfigureServiceLocator(appSettings, sp.GetRequiredService<FileLoggerWriter>(), Assembly.GetExecutingAssembly());
                        StartupHandler.OnServicesConfigured(serviceProvider);

                        var factory = serviceProvider.GetRequiredService<CommandFactory>();

                        // With no command, HelpCommand receives null CommandArgs and prints the
                        // general listing.
                        var commandName = startupArgs.Command ?? "help";

                        // Create returns null for an unknown name and throws for a name shared by
                        // two types; the throw reaches the catch below.
                        var command = factory.Create(commandName);
                        if (command == null)
                        {
                            Output.WriteLine("'{0}' is not a valid command.", startupArgs.Command);
                        }
                        else
                        {
                            var result = command.Execute(startupArgs.CommandArgs);
                            if (result != null && result.ProcessStartInfo != null)
                            {
                                // This is where, for example, the /c command of 'mtc wait' runs
                                // after the wait ends.
                                StartProcess(result.ProcessStartInfo);
                            }

                            Output.WriteLine();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);

                    // Error lines are written between StartBuffer and FlushBuffer, as HelpCommand
                    // does for its text.
                    Output.StartBuffer();
                    Output.WriteLine("Error executing command: {0}", ex.Message);

                    if (appSettings != null)
                    {
                        var logDir = appSettings.GetSnapshot().LogsDir();
                        // For example, <logs dir>/Mtc.log, built from name above.
                        Output.WriteLine("See log for more details: {0}", Path.Combine(logDir, $"{name}.log"));
                    }

                    Output.FlushBuffer();
                }
            }
            catch (Exception ex)
            {
                Output.WriteLine("{0}", ex.ToString());
            }
        }

        private static void StartProcess(ProcessStartInfo start)
        {
            if (start == null)
            {
                return;
            }

            try
            {
                ApplicationLog.WriteInfo("Starting {0} {1}", start.FileName, start.Arguments);
                // A failed start is only logged, so mtc still exits through the normal path.
                Process.Start(start);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private static IServiceProvider ConfigureServiceLocator(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, params Assembly[] assemblies)
        {
            var builder = new ContainerBuilder();
            assemblies.Each(a => builder.RegisterAssemblyModules(a));

            // The lambda reads container when it is resolved, not now, so after Build it returns
            // the built container even though the variable is null here.
            IContainer container = null;
            builder.Register(c => container);

            builder.RegisterInstance(appSettings);

            builder.RegisterInstance(new MtcRL()).As<Licensing.ILR>();

            builder.RegisterClientCore(appSettings, fileLoggerWriter);

            container = builder.Build();

            return new Autofac.Extensions.DependencyInjection.AutofacServiceProvider(container);
        }
    }
}
