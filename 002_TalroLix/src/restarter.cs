using System.Diagnostics;

namespace TalroLix
{
    /// <summary>
    /// Launches a helper process given this process id so it can restart the viewer; Stop ends it.
    /// </summary>
    public static class Restarter
    {
        private static string restarter_name = "JalvarexViewerRestarter";

        private static Process restarter_proc = null;

        public static void Run()
        {
            if (restarter_proc != null)
                if (!restarter_proc.HasExited)
                    return;

            // The helper receives this process id as its only argument.
            int pid = Process.GetCurrentProcess().Id;

            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.CreateNoWindow = true; 
                info.UseShellExecute = false;
                info.WindowStyle = ProcessWindowStyle.Hidden;

                // Resolved relative to the working directory and PATH, as UseShellExecute is
                // false.
                info.FileName = restarter_name + ".exe";
                info.Arguments = pid.ToString() ?? "";
                
                restarter_proc = new Process();
                restarter_proc.StartInfo = info;
                restarter_proc.Start();
            }
            catch { }
        }

        public static void Stop()
        {     
            try
            {
                // Kill runs only when no close message could be sent; a null or exited process
                // throws and is ignored.
                if (!restarter_proc.CloseMainWindow())
                    restarter_proc.Kill(); 
            }
            catch { }
        }
        
    }
}
