/*
 * Parses the wait command's arguments. The first argument is a comma-separated list of process
 * ids, and the rest are /c:, /ca:, /cwd: and /t: options. Problems are reported through Error
 * rather than exceptions, and the first bad option stops parsing.
 */
using System;
using System.Linq;

namespace ManicTime.Client.Mtc.Linux.Commands.Wait
{
    public class WaitCommandArguments
    {
        public string Error { get; private set; }

        public int[] ProcessIds { get; private set; }

        public string ShellCommand { get; private set; }

        public string ShellCommandArguments { get; private set; }

        public string ShellCommandWorkingDirectory { get; private set; }

        public int Timeout { get; private set; }

        public WaitCommandArguments(string[] args)
        {
            if (args.Length > 0)
            {
                try
                {
                    // Any piece that is not an integer, including the empty one in '10,,20', makes
                    // Convert throw. The id error is kept, but a later option error replaces it.
                    ProcessIds = args[0].Split(',').Select(id => Convert.ToInt32(id)).ToArray();
                }
                catch (Exception)
                {
                    Error = "Invalid process ID list";
                }
            }

            foreach (var arg in args.Skip(1))
            {
                if (arg.StartsWith("/c:"))
                {
                    ShellCommand = GetArgumentValue(arg);
                    if (string.IsNullOrEmpty(ShellCommand))
                    {
                        Error = "Invalid shell command";
                        return;
                    }
                }
                else if (arg.StartsWith("/ca:"))
                {
                    // A blank /ca: or /cwd: value is accepted and stored as null.
                    ShellCommandArguments = GetArgumentValue(arg);
                }
                else if (arg.StartsWith("/cwd:"))
                {
                    ShellCommandWorkingDirectory = GetArgumentValue(arg);
                }
                else if (arg.StartsWith("/t:"))
                {
                    var value = GetArgumentValue(arg);

                    int timeout;
                    // A blank /t: value reaches TryParse as null and fails. Negative numbers
                    // parse, and WaitCommand treats them as no timeout.
                    if (!int.TryParse(value, out timeout))
                    {
                        Error = "Invalid timeout argument: " + arg;
                        return;
                    }

                    Timeout = timeout;
                }
                else
                {
                    Error = "Invalid command argument: " + arg;
                    return;
                }
            }

            // Reported only when nothing else failed, e.g. 'mtc wait' with no arguments.
            if (Error == null && (ProcessIds == null || ProcessIds.Length == 0))
            {
                Error = "Missing process ID list";
            }
        }

        private static string GetArgumentValue(string arg)
        {
            // Splits at the first colon and trims, so '/cwd: /tmp:x ' gives '/tmp:x'; no colon or
            // an all-blank value gives null.
            var idx = arg.IndexOf(':');
            if (idx != -1)
            {
                var value = arg.Substring(idx + 1);
                if (value.Trim() != "")
                {
                    return value.Trim();
                }
            }
            return null;
        }
    }
}
