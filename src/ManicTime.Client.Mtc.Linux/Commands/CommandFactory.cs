/*
 * Maps a command name to one of a fixed list of command types and builds instances through a
 * resolver delegate passed in by the caller. A type's command name is its class name without the
 * trailing 'Command' suffix, matched case-insensitively. Create looks up one command by that name,
 * and CreateAll builds one of each.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Client.Mtc.Linux.Commands
{
    public class CommandFactory
    {
        private const string CommandSuffix = "Command";

        private readonly Type[] _commandTypes;
        private readonly Func<Type, object> _resolveCommand;

        public CommandFactory(Type[] commandTypes, Func<Type, object> resolveCommand)
        {
            _commandTypes = commandTypes;
            _resolveCommand = resolveCommand;
        }

        public ICommand[] CreateAll()
        {
            return _commandTypes.Select(t => (ICommand)_resolveCommand(t)).ToArray();
        }

        public ICommand Create(string name)
        {
            var types = FindCommandTypes(name);
            if (types.Length == 0)
            {
                return null;
            }

            if (types.Length > 1)
            {
                // Same-named classes in different namespaces both match, so this throws instead of
                // choosing one.
                throw new ArgumentException(
                    $"Multiple commands with name '{name}' found: {string.Join(", ", types.Select(t => t.FullName))}");
            }
            return (ICommand)_resolveCommand(types[0]);
        }

        public string GetCommandName(Type commandType)
        {
            if (!commandType.Name.EndsWith(CommandSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            // For WaitCommand, Left receives 11 − 7 = 4, the length of the name before the suffix.
            return commandType.Name.Left(commandType.Name.Length - CommandSuffix.Length);
        }

        private Type[] FindCommandTypes(string name)
        {
            return _commandTypes.Where(t => GetCommandName(t).EqualsIgnoringCase(name)).ToArray();
        }
    }
}
