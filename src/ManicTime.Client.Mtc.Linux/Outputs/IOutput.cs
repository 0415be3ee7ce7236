/*
 * One destination for mtc output, with hooks for buffering and console mode.
 */
namespace ManicTime.Client.Mtc.Linux.Outputs
{
    public interface IOutput
    {
        void WriteLine(string format, params object[] args);
        void StartBuffer();
        void FlushBuffer();
        void SetConsoleMode(bool consoleMode);
    }
}
