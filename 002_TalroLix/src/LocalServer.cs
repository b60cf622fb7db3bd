/*
 * Keeps external helper programs running to match Status.localConnectionType, checking once a
 * second on a timer that Init starts and Close stops. When the type changes, every known helper is
 * killed by name and the program mapped to the new type is launched. Its standard output and error
 * are collected into output_text. One type also launches a second program, given the local UDP
 * port of the network client. When a launched program exits, the remembered type is reset, so the
 * next tick kills and relaunches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace TalroLix
{
    public static class LocalServer
    {
        private static PlayerWindow player = null;

        /// <summary>
        /// The type the running programs were started for. A mismatch with
        /// Status.localConnectionType on a tick triggers a restart.
        /// </summary>
        private static Types.LocalServerType prev_localConnectionType = Types.LocalServerType.None;
        /// <summary>
        /// process holds the main program and process2 the optional second one; both are null when
        /// nothing is running.
        /// </summary>
        private static Process process = null;
        private static Process process2 = null;

        private static System.Timers.Timer timer;
        private static readonly object tick_lock = new object();
        private static bool show_donations_page = true;
        /// <summary>
        /// Collected helper output, with the newest line first.
        /// </summary>
        public static string output_text = "";

        public static void Init(PlayerWindow _player)
        {
            Log.Show("Local Servers Init");

            player = _player;

            timer = new System.Timers.Timer(1000);
            timer.Elapsed += timer_Tick;
            timer.Start();
        }

        public static void Close()
        {
            Log.Show("Local Servers Close");

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;                
            }

            KillAll();
        }

        private static void timer_Tick(object sender, EventArgs e)
        {
            // System.Timers raises Elapsed on pool threads, so ticks can overlap. TryEnter skips a
            // tick while the previous one is still running instead of queuing it.
            if (!System.Threading.Monitor.TryEnter(tick_lock))
                return;
            try
            {
            if (prev_localConnectionType != Status.localConnectionType)
            {
                prev_localConnectionType = Status.localConnectionType;
                // KillAll runs before anything new starts, so switching types does not leave the
                // old helper running. It also nulls process and process2, which the null checks
                // below rely on.
                KillAll();

                string program_name = null;
                string program_name2 = null;
                // None and any type not listed leave program_name null, so nothing is started.
                switch (Status.localConnectionType)
                {
                    case Types.LocalServerType.None:
                        break;
                    case Types.LocalServerType.OsmoAction:
                        program_name = "CS-Win-OsmoAction.exe";
                        break;
                    case Types.LocalServerType.PocketOsmo:
                        program_name = "CS-Win-PocketOsmo.exe";
                        break;
                    case Types.LocalServerType.Osmo:                        
                        program_name = "CS-Win-Osmo.exe";
                        program_name2 = "CS-Win-Osmo-VideoReceiver.exe";
                        break;
                    case Types.LocalServerType.Pocket2:
                        program_name = "CS-Win-Pocket2.exe";
                        break;
                    case Types.LocalServerType.RenroTec:
                        program_name = "CS-Win-RenroTec.exe";
                        break;
                    case Types.LocalServerType.FpvGoggles:
                        program_name = "CS-DJI-FPV-Goggles.exe";
                        break;
                    case Types.LocalServerType.Insta360:
                        program_name = "CS-Insta360.exe";
                        break;
                    case Types.LocalServerType.Goggles3Usba:
                        program_name = "CS-Win-Goggles3.exe";
                        break;
                }

                if (!string.IsNullOrEmpty(program_name) && process == null)
                {
                    LocalServer.ClearOutput();
                    try
                    {
                        ProcessStartInfo processStartInfo = new ProcessStartInfo();
                        processStartInfo.FileName = program_name;
                        processStartInfo.Arguments = "";
                        // UseShellExecute must be false both for output redirection and for the
                        // environment variables set further down.
                        processStartInfo.UseShellExecute = false;
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = true;

                        Status.localConnectionDebug = false;
                        //hide process window
                        if (!Status.localConnectionDebug)
                        {
                            processStartInfo.CreateNoWindow = true;
                            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        }

                        if (program_name == "CS-Insta360.exe")
                        {
                            // Insta360 requires gstreamer registry to be set in the environment variables
                            string gstreamer_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\gstreamer-msvc";
                            // The registry cache file is fixed, and registry updating and forking
                            // are switched off, so the child reads the prepared cache.
                            string cache_path = gstreamer_path + @"\cache4.bin";

                            processStartInfo.EnvironmentVariables["GSTREAMER_ROOT"] = gstreamer_path;
                            processStartInfo.EnvironmentVariables["GST_REGISTRY_1_0"] = cache_path;
                            processStartInfo.EnvironmentVariables["GST_REGISTRY"] = cache_path;
                            processStartInfo.EnvironmentVariables["GST_REGISTRY_UPDATE"] = "no";
                            processStartInfo.EnvironmentVariables["GST_REGISTRY_FORK"] = "no";
                            processStartInfo.EnvironmentVariables["GST_PLUGIN_PATH"] = gstreamer_path + @"\lib\gstreamer-1.0";

                            // bin, lib and the plugin folder are placed ahead of the inherited
                            // PATH so the bundled DLLs are found first.
                            string new_path = "";
                            new_path += gstreamer_path + @"\bin" + ";";
                            new_path += gstreamer_path + @"\lib" + ";";
                            new_path += gstreamer_path + @"\lib\gstreamer-1.0" + ";";
                            new_path += Environment.GetEnvironmentVariable("PATH");
                            processStartInfo.EnvironmentVariables["PATH"] = new_path;

                            processStartInfo.UseShellExecute = false;
                        }

                        process = new Process();
                        process.StartInfo = processStartInfo;

                        // Both streams feed the same handler. The BeginOutputReadLine and
                        // BeginErrorReadLine calls after Start are what make these events fire.
                        process.OutputDataReceived += OnOutputDataReceived;
                        process.ErrorDataReceived += OnOutputDataReceived;

                        process.Start();

                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                    }
                    catch (Exception ex)
                    {
                        // Start failures are logged and the tick carries on.
                        Log.Show("Can't start " + program_name + ": " + ex.Message);
                    }
                }

                // Only the type that sets program_name2 starts this second program.
                if (!string.IsNullOrEmpty(program_name2) && process2 == null)
                {
                    try
                    {
                        ProcessStartInfo processStartInfo = new ProcessStartInfo();

                        processStartInfo.FileName = program_name2;
                        try
                        {
                            // The second program starts only once the network client has a local
                            // UDP port, and it gets that port as its only argument. Any exception
                            // here is ignored. Another attempt happens only when the type
                            // comparison above triggers a restart.
                            if (NetworkHelper.network.udpClient.GetLocalPort() > 0)
                            {
                                processStartInfo.Arguments = NetworkHelper.network?.udpClient?.GetLocalPort().ToString();
                                
                                processStartInfo.CreateNoWindow = true;
                                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                              
                                process2 = new Process();
                                process2.StartInfo = processStartInfo;

                                process2.Start();
                            }
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("can't start " + program_name2 + ": " + ex.Message);
                    }
                }
            }

            // If either program exits, the remembered type is reset to None. On the next tick the
            // mismatch kills both and starts them again, so the main one is restarted even when
            // only the second exited.
            if (process != null)
            {
                if (process.HasExited)
                {
                    prev_localConnectionType = Types.LocalServerType.None;
                    process = null;
                }
            }
            if (process2 != null)
            {
                if (process2.HasExited)
                {
                    prev_localConnectionType = Types.LocalServerType.None;
                    process2 = null;
                }
            }
            }
            finally
            {
                System.Threading.Monitor.Exit(tick_lock);
            }
        }

        private static void ClearOutput()
        {
            output_text = "";
        }

        /// <summary>
        /// Each line is prepended, so the newest comes first. Once the text passes 100000
        /// characters it is emptied, not trimmed. A null line at end of stream adds just a line
        /// break.
        /// </summary>
        private static void DisplayOutput(string output)
        {
            output_text = output + "\r\n" + output_text;
            if (output_text.Length > 100000)
            {
                output_text = "";
            }
        }

        private static void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            DisplayOutput(e.Data);
        }

        /// <summary>
        /// Processes are also killed by name, so copies of these helpers not started here are ended
        /// too. Both Process objects are then dropped with failures ignored, and the output is
        /// cleared.
        /// </summary>
        private static void KillAll()
        {
            Kill("CS-Win-OsmoAction");
            Kill("CS-Win-PocketOsmo");
            Kill("CS-Win-Pocket2");
            Kill("CS-Win-Osmo");
            Kill("CS-Win-Osmo-VideoReceiver");
            Kill("CS-Win-RenroTec");
            Kill("CS-DJI-FPV-Goggles");
            Kill("CS-Insta360");
            Kill("CS-Win-Goggles3");

            if (process != null)
            {
                try { process.OutputDataReceived -= OnOutputDataReceived; } catch { }
                try { process.CloseMainWindow(); } catch { }
                try { process.Kill(); } catch { }
                try { process.Dispose(); } catch { }

                process = null;
            }

            if (process2 != null)
            {
                try { process2.CloseMainWindow(); } catch { }
                try { process2.Kill(); } catch { }
                try { process2.Dispose(); } catch { }

                process2 = null;
            }

            ClearOutput();
        }

        /// <summary>
        /// name is given without .exe, as GetProcessesByName expects. Errors from processes that
        /// have already exited or cannot be accessed are ignored.
        /// </summary>
        public static void Kill(string name)
        {
            foreach (Process p in System.Diagnostics.Process.GetProcessesByName(name))
            {
                try
                {
                    p.Kill();
                }
                catch (Exception e) { }
                try
                {
                    p.CloseMainWindow();
                }
                catch (Exception e) { }
            }

        }
    }
}
