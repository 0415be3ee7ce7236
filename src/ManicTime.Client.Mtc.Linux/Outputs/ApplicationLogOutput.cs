/*
 * Sends mtc output lines to the application log as info entries; buffering and console mode are
 * ignored.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Client.Mtc.Linux.Outputs
{
    public class ApplicationLogOutput : IOutput
    {
        public void WriteLine(string format, params object[] args)
        {
            ApplicationLog.WriteInfo(format, args);
        }

        public void StartBuffer()
        {
        }

        public void FlushBuffer()
        {
        }

        public void SetConsoleMode(bool consoleMode)
        {
        }
    }
}
