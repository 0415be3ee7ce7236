/*
 * Writes each formatted line straight to standard output; the buffer and console-mode calls do
 * nothing, so nothing is held back.
 */
using System;

namespace ManicTime.Client.Mtc.Linux.Outputs
{
    public class ConsoleOutput : IOutput
    {
        public void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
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
