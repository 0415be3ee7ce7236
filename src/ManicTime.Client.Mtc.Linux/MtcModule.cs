using System;
using System.Linq;
using Autofac;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.Mtc.Linux.Commands;

namespace ManicTime.Client.Mtc.Linux
{
    /// <summary>
    /// Autofac module that registers every public command class in this assembly and a single
    /// CommandFactory over them.
    /// </summary>
    public class MtcModule: Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            var commandTypes = FindCommandTypes(System.Reflection.Assembly.GetExecutingAssembly());
            commandTypes.Each(t => builder.RegisterType(t));

            // The factory resolves commands lazily through the component context, so each Create
            // call gets a type registered just above. The lambda's own context ends with this
            // resolve, so the lasting one is resolved from it.
            builder.Register(c => { var context = c.Resolve<IComponentContext>(); return new CommandFactory(commandTypes, t => context.Resolve(t)); }).SingleInstance();
        }

        private Type[] FindCommandTypes(System.Reflection.Assembly assembly)
        {
            // Only public, concrete classes implementing ICommand count; a non-public command
            // would never be found by name.
            return assembly.GetExportedTypes().Where(t =>
                t.IsClass && !t.IsAbstract &&
                t.ImplementsInterface<ICommand>()).ToArray();
        }
    }
}
