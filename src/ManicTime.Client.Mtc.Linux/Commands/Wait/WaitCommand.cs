/*
 * Implements 'mtc wait': it blocks until none of the given process ids is running, polling the
 * process list about once a second, then hands back an optional shell command for the caller to
 * start. Arguments come from WaitCommandArguments. With a positive /t timeout, processes still
 * alive after that many seconds are killed with SIGKILL and the timer restarts. The returned
 * CommandResult carries the built ProcessStartInfo, or null when /c was not given.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Mono.Unix.Native;

namespace ManicTime.Client.Mtc.Linux.Commands.Wait
{
    public class WaitCommand: ICommand
    {
        public string Info
        {
            get { return "Waits for ManicTime to stop"; }
        }

        public void Help()
        {
            Output.WriteLine(Info);
            Output.WriteLine("Usage: mtc wait <process id list> [/c:<shell command>] [/ca:<shell command args>]");
            Output.WriteLine();
            Output.WriteLine("  <process id list>         Comma-separated id list of processes to wait");
            Output.WriteLine("  /t:<seconds>              Enforce a timeout by killing processes after specified time ");
            Output.WriteLine("  /c:<shell command>        Shell command to execute after wait completes");
            Output.WriteLine("  /ca:<shell command args>  Shell command arguments");
            Output.WriteLine("  /cwd:<shell working dir>  Shell command working directory");
            Output.WriteLine();
            Output.WriteLine("Example:  mtc wait 1056,3094");
        }

        public CommandResult Execute(string[] args)
        {
            var waitCommandArgs = new WaitCommandArguments(args);
            // A parse error is printed and ends the command, so nothing is waited for or started.
            if (!string.IsNullOrEmpty(waitCommandArgs.Error))
            {
                Output.WriteLine("{0}", waitCommandArgs.Error);
                return new CommandResult(null, true);
            }

            Output.WriteLine("Waiting for ManicTime to stop...");

            Stopwatch sw = Stopwatch.StartNew();

            var timeout = TimeSpan.FromSeconds(waitCommandArgs.Timeout);
            // The loop ends once no running process has an id in the list; ids that were never
            // running end it at once.
            while (Process.GetProcesses().Select(p => p.Id).Any(id => waitCommandArgs.ProcessIds.Contains(id)))
            {
                // Timeout 0, the default, or a negative value disables killing. With /t:30, the
                // first check after 30 seconds kills the survivors.
                if (timeout > TimeSpan.Zero && sw.Elapsed > timeout)
                {
                    var idsOfOngoingProcesses =
                        Process.GetProcesses()
                            .Select(p => p.Id)
                            .Where(id => waitCommandArgs.ProcessIds.Contains(id))
                            .ToArray();
                    if (idsOfOngoingProcesses.Any())
                    {
                        Output.WriteLine("Waiting has timed out...");
                        idsOfOngoingProcesses.Each(id =>
                        {
                            KillProcess(id);
                        });
                    }

                    // Restarting the stopwatch gives any process that outlived the kill another
                    // full timeout before the next attempt.
                    sw.Restart();
                }

                // Syscall.sleep takes seconds, so polls are about one second apart.
                Syscall.sleep(1);
            }

            Output.WriteLine("ManicTime is stopped.");

            ProcessStartInfo processStartInfo = null;

            if (waitCommandArgs.ShellCommand != null)
            {
                // The process is only described here; Program starts it after Execute returns.
                processStartInfo = new ProcessStartInfo(waitCommandArgs.ShellCommand, waitCommandArgs.ShellCommandArguments)
                {
                    UseShellExecute = true,
                    CreateNoWindow = true
                };

                if (waitCommandArgs.ShellCommandWorkingDirectory != null)
                {
                    processStartInfo.WorkingDirectory = waitCommandArgs.ShellCommandWorkingDirectory;
                }
            }

            return new CommandResult(processStartInfo, false);
        }

        private bool KillProcess(int id)
        {
            Output.WriteLine($"Killing process with Id {id}...");

            try
            {
                // kill returns nonzero on failure, and Stdlib.GetLastError then reports the errno
                // value.
                if (Syscall.kill(id, Signum.SIGKILL) != 0)
                {
                    Output.WriteLine("Failed to kill process: " + Stdlib.GetLastError());
                    return false;
                }
                Output.WriteLine("Killed.");
                return true;
            }
            catch (Exception ex)
            {
                Output.WriteLine("Failed to kill process: " + ex.Message);
                return false;
            }
        }
    }
}
