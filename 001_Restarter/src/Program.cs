/*
 * Waits for the process whose ID is given as the first argument to exit, then launches the
 * application's executable once and quits. It checks the process list once a second, and a failed
 * launch is retried on the next check.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Restarter
{
    class Program
    {
        const string app_name = "TalroLix";

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Param not set");
                return;
            }

            int pid = 0;
            try
            {
                // Text that is not a number, or is out of range, throws here and the error is
                // ignored, so pid stays 0 and is refused below.
                pid = Convert.ToInt32(args[0]);
            }
            catch {};

            if (pid <= 0)
            {
                Console.WriteLine("Wrong param");
                return;
            }

            Console.WriteLine("CosmoViewer restarter looking for PID " + pid);

            for (;;)
            {
                if (!ProcessExists(pid))
                {
                    Console.WriteLine("Restarting " + app_name + "...");
                    try
                    {
                        Process.Start(app_name + ".exe");
                        Console.WriteLine("Good luck!");
                        // The loop ends only after a launch succeeds.
                        break;
                    }
                    catch { };
                }
                System.Threading.Thread.Sleep(1000);
            }
        }

        static bool ProcessExists(int id)
        {
            // Searching a full snapshot returns false for an absent ID rather than throwing an
            // exception.
            return Process.GetProcesses().Any(x => x.Id == id);
        }


    }
}
