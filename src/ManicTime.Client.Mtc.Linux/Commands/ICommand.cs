namespace ManicTime.Client.Mtc.Linux.Commands
{
    /// <summary>
    /// Contract for a command found by name; Execute gets the arguments after the command name.
    /// </summary>
    public interface ICommand
    {
        string Info { get; }
        void Help();
        CommandResult Execute(string[] args);
    }
}
