/*
 * Prints either the usage of one named command or a general list of all commands, resolving them
 * through CommandFactory.
 */
using System.Linq;

namespace ManicTime.Client.Mtc.Linux.Commands.Help
{
    public class HelpCommand : ICommand
    {
        private readonly CommandFactory _commandFactory;

        public string Info => "Displays help for selected command";

        public HelpCommand(CommandFactory commandFactory)
        {
            _commandFactory = commandFactory;
        }

        public void Help()
        {
            Output.WriteLine("usage: mtc help <command>");
        }

        public CommandResult Execute(string[] args)
        {
            Output.SetConsoleMode(true);
            Output.StartBuffer();

            // Null or empty args, or an unknown name for which Create yields null, fall back to
            // the general listing; 'mtc help wait' calls WaitCommand.Help instead.
            ICommand command = args == null || args.Length == 0 ? null : _commandFactory.Create(args[0]);

            if (command == null)
            {
                DisplayHelp();
            }
            else
            {
                command.Help();
            }
            Output.FlushBuffer();

            return new CommandResult(null, true);
        }

        public void DisplayHelp()
        {
            Output.WriteLine("usage: mtc <command> [<args>]");
            Output.WriteLine();
            Output.WriteLine("Available commands:");

            // CreateAll resolves every command, this one included, so the runtime-type check
            // removes the help entry from its own listing.
            foreach (var c in _commandFactory.CreateAll().Where(c => c.GetType() != GetType()).ToArray())
            {
                // The {0, -10} format pads the lowercased name to ten characters so the
                // descriptions line up.
                Output.WriteLine("  {0, -10} {1}", _commandFactory.GetCommandName(c.GetType()).ToLowerInvariant(), c.Info);
            }

            Output.WriteLine();
            Output.WriteLine("Run 'mtc help <command>' for more help on each command.");
        }
    }
}
