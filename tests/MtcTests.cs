/*
 * Runs the mtc command-line tool end to end by invoking its entry point through reflection with
 * its console output captured, and also tests its argument parsers and command factory directly.
 * Each test gets a fresh temporary folder set as XDG_CONFIG_HOME, so settings and the log file
 * written during a run land there and are removed in Dispose. The wait tests start real `sleep`
 * processes and check that mtc either waits for them to end or kills them after a timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ManicTime.Client.Mtc.Linux;
using ManicTime.Client.Mtc.Linux.Commands;
using ManicTime.Client.Mtc.Linux.Commands.Help;
using ManicTime.Client.Mtc.Linux.Commands.Wait;
using Oblatix.ManicTime.Shared.Logging;
using Xunit;

namespace Tests;

/// <summary>
/// Runs mtc's Main as a user would, with its settings under a temporary config folder.
/// </summary>
public class MtcTests : IDisposable
{
    /// <summary>
    /// A unique folder for each test instance. The constructor creates it, and Dispose deletes it
    /// recursively.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The caller's value is kept so Dispose can put it back. If the variable was unset, it is null
    /// here and Dispose unsets it again.
    /// </summary>
    private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// This runs before any test calls Main, so everything mtc resolves from XDG_CONFIG_HOME points
    /// into the temporary folder.
    /// </summary>
    public MtcTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(_root).FullName);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        // The log writer is static, so it is cleared here rather than carried into the next test
        // after its folder is gone.
        ApplicationLog.Writer = null;
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Runs mtc's entry point with the given arguments and returns everything it wrote to
    /// Console.Out during that run.
    /// </summary>
    private static string Mtc(params string[] args)
    {
        Output.Outs.Clear();
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The args array is wrapped in an outer array because Invoke takes the parameter list
            // and Main takes one string array. An exception from Main surfaces as a
            // TargetInvocationException.
            typeof(MtcModule).Assembly.EntryPoint!.Invoke(null, [args]);
        }
        finally
        {
            // The finally block restores the real console even when Main throws, so later tests
            // don't write into a stale StringWriter.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    private static Process Sleep(int seconds) => Process.Start("sleep", seconds.ToString());

    [Fact]
    public void HelpListsTheCommandsAndLogsWhatItPrints()
    {
        var output = Mtc("help");

        // The expected help line is the command name padded to a fixed column, followed by the
        // command's own Info text.
        var waitLine = "  wait       " + new WaitCommand().Info;
        Assert.Contains(waitLine, output);
        // Single fails unless the run produced exactly one Mtc.log somewhere under the temporary
        // config folder. The same help line must also appear in that log.
        Assert.Contains(waitLine, File.ReadAllText(Directory.GetFiles(_root, "Mtc.log", SearchOption.AllDirectories).Single()));
        Assert.Contains("Usage: mtc wait <process id list>", Mtc("help", "wait"));
        Assert.Contains("'foo' is not a valid command.", Mtc("foo"));
    }

    [Fact]
    public void WaitReturnsOnceTheProcessesEndedThenStartsTheFollowUpCommand()
    {
        using var sleep = Sleep(1);

        // The list holds the sleep process's ID and a second ID. /c, /ca and /cwd ask for `touch
        // done.txt` to run in the temporary folder once waiting ends.
        var output = Mtc("wait", $"{sleep.Id},999999", "/c:touch", "/ca:done.txt", $"/cwd:{_root}");

        Assert.True(sleep.HasExited);
        Assert.Contains(" is stopped.", output);
        var done = Path.Combine(_root, "done.txt");
        // The follow-up command can finish after Main returns, so the file is polled every 50 ms
        // for up to 10 seconds.
        for (var sw = Stopwatch.StartNew(); !File.Exists(done) && sw.Elapsed < TimeSpan.FromSeconds(10);)
            Thread.Sleep(50);
        Assert.True(File.Exists(done));
    }

    [Fact]
    public void WaitKillsTheProcessesAfterTheTimeout()
    {
        using var sleep = Sleep(60);

        // The sleep lasts 60 seconds, but /t:1 makes mtc kill it after one second. The assertion
        // expects the kill message and then "Killed." on the next line.
        var output = Mtc("wait", sleep.Id.ToString(), "/t:1");

        Assert.Contains($"Killing process with Id {sleep.Id}...{Environment.NewLine}Killed.", output);
        Assert.True(sleep.WaitForExit(5000));
    }

    [Fact]
    public void StartupArgumentsSkipLeadingSwitches()
    {
        // The leading /ui switch is skipped, "wait" becomes the command, and everything after it,
        // including /t:2, is passed on unchanged.
        var args = new MtcStartupArguments(["/ui", "wait", "1", "/t:2"]);

        Assert.Equal("wait", args.Command);
        Assert.Equal(["1", "/t:2"], args.CommandArgs);
        Assert.Null(new MtcStartupArguments(["/ui"]).Command);
    }

    /// <summary>
    /// This declares a second ICommand whose simple name matches the real WaitCommand. The factory
    /// test uses it to show that two commands answering to the same name are rejected.
    /// </summary>
    public static class Duplicate
    {
        public class WaitCommand : ICommand
        {
            public string Info => "";
            public void Help() { }
            public CommandResult Execute(string[] args) => null;
        }
    }

    [Fact]
    public void FactoryMatchesCommandNamesIgnoringCase()
    {
        // MtcStartupArguments is passed in as a type that is not a command. Asking for it by name
        // must return null.
        var factory = new CommandFactory([typeof(HelpCommand), typeof(WaitCommand), typeof(MtcStartupArguments)], Activator.CreateInstance);

        Assert.IsType<WaitCommand>(factory.Create("WAIT"));
        Assert.Null(factory.Create(null));
        Assert.Null(factory.Create("mtcstartuparguments"));
        // With two types named WaitCommand, creating "wait" throws ArgumentException instead of
        // choosing one of them.
        Assert.Throws<ArgumentException>(() =>
            new CommandFactory([typeof(WaitCommand), typeof(Duplicate.WaitCommand)], Activator.CreateInstance).Create("wait"));
    }

    [Theory]
    [InlineData("Missing process ID list")]
    [InlineData("Invalid process ID list", "abc")]
    [InlineData("Invalid command argument: /x", "1", "/x")]
    [InlineData("Invalid timeout argument: /t:x", "1", "/t:x")]
    [InlineData("Invalid shell command", "1", "/c:", "/x")]
    public void WaitArgumentsReportTheFirstError(string error, params string[] args)
    {
        // Each case asserts only one message. When several switches are wrong, for example an
        // empty /c: followed by /x, the shell-command error is the one reported.
        Assert.Equal(error, new WaitCommandArguments(args).Error);
    }

    [Fact]
    public void WaitArgumentsReadTheSwitches()
    {
        // The "/ca: a b " value is expected back as "a b", so surrounding spaces are trimmed while
        // the inner space is kept.
        var args = new WaitCommandArguments(["12,34", "/t:5", "/c:touch", "/ca: a b ", "/cwd:/tmp"]);

        Assert.Equal([12, 34], args.ProcessIds);
        Assert.Equal((5, "touch", "a b", "/tmp"), (args.Timeout, args.ShellCommand, args.ShellCommandArguments, args.ShellCommandWorkingDirectory));
        Assert.Null(args.Error);
    }
}
