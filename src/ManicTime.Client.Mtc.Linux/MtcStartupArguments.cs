/*
 * Splits the raw arguments: leading arguments starting with '/' are skipped, the first other one
 * is Command, and the rest are CommandArgs.
 */
using System.Linq;

namespace ManicTime.Client.Mtc.Linux
{
    public class MtcStartupArguments
    {
        public bool Ui { get; set; }
        public string Command { get; set; }
        public string[] CommandArgs { get; set; }
        public string[] AllArguments { get; set; }

        public MtcStartupArguments(string[] args)
        {
            AllArguments = args;

            int idx = 0;
            foreach (var arg in args)
            {
                idx++;

                if (!arg.StartsWith("/"))
                {
                    // '/x wait 10,20' gives Command 'wait' and CommandArgs ['10,20']; if no
                    // argument qualifies, both stay null.
                    Command = arg;
                    CommandArgs = args.Skip(idx).ToArray();
                    break;
                }
            }
        }
    }
}
