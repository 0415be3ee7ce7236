/*
 * Carries a command's outcome back to the caller: an optional process to start afterwards and a
 * close-button flag.
 */
using System.Diagnostics;

namespace ManicTime.Client.Mtc.Linux.Commands
{
    public class CommandResult
    {
        public ProcessStartInfo ProcessStartInfo { get; private set; }
        public bool WaitForCloseButton { get; private set; }

        public CommandResult(ProcessStartInfo processStartInfo, bool waitForCloseButton)
        {
            ProcessStartInfo = processStartInfo;
            WaitForCloseButton = waitForCloseButton;
        }
    }
}
