// Stand-in for the machine's restart control (syscontrols), which is not here. It records a
// restart request as a log line on standard output and never restarts the machine.
using System;

namespace syscontrols
{
    public enum RestartOptions
    {
        Reboot
    }

    public class controller
    {
        public static void ExitWindows(RestartOptions how, bool force)
        {
            Console.WriteLine("syscontrols: ExitWindows(" + how + ", force=" + force + ") requested; the machine is not restarted");
        }
    }
}
