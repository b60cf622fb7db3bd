/*
 * Runs a network speed test against the connected device using the bundled iperf3 client and shows
 * its output in the window. On load the window sends the device a JSON iperf command with value 1.
 * On close it sends the same command with value 0 and toggles the window through the overlay. The
 * start button checks the device and host, locks the controls and launches iperf3 in TCP or UDP
 * mode. Output lines, error lines and the exit arrive on background threads and are passed to the
 * UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace TalroLix
{
    /// <summary>
    /// Логика взаимодействия для ConnectionSpeedTest.xaml
    /// </summary>
    public partial class ConnectionSpeedTest : Window
    {
        PlayerWindow owner;
        /// <summary>
        /// The running iperf3 process: runCommand replaces it and Process_Exited clears it.
        /// </summary>
        Process process = null;
        
        public ConnectionSpeedTest(PlayerWindow owner)
        {
            this.owner = owner;
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            NetworkHelper.SendString("{\"cmd\":\"iperf\",\"param\":\"\",\"value\":\"1\",\"value2\":\"\",\"value3\":\"\"}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            NetworkHelper.SendString("{\"cmd\":\"iperf\",\"param\":\"\",\"value\":\"0\",\"value2\":\"\",\"value3\":\"\"}");
            Status.overlay.ToggleConnectionSpeedTestWindow();
        }

        private void start_button_Click(object sender, RoutedEventArgs e)
        {
            if (NetworkHelper.currentDevice == null)
            {
                MessageBox.Show("Device not connected");
                return;
            }

            string ip = NetworkHelper.currentDevice.Host;
            // CheckHostName returns Unknown for text that is neither a valid DNS name nor an IP
            // address, so such a host never reaches the command line.
            if (string.IsNullOrEmpty(ip) || Uri.CheckHostName(ip) == UriHostNameType.Unknown)
            {
                MessageBox.Show("Unknown device IP");
                return;
            }

            string proto = Common.GetComboValue(test_protocol);
            start_button.IsEnabled = false;
            test_protocol.IsEnabled = false;
            output_area.Text = "";
            output_busy_label.Visibility = Visibility.Visible;
            output_area.Visibility = Visibility.Hidden;
            output_busy_label.Text = "Testing " + proto + " connection speed to " + ip + "...";

            // Only the exact texts "TCP" and "UDP" start a test; the comparison is case-sensitive.
            if (proto == "TCP")
            {
                runCommand("iperf3/iperf3.exe", "--get-server-output -c " + ip);
            }

            if (proto == "UDP")
            {
                // -u selects UDP and -b 0 lifts iperf3's bandwidth limit; --get-server-output adds
                // the server side's report to the output.
                runCommand("iperf3/iperf3.exe", "--get-server-output -u -b 0 -c " + ip);
            }
        }


        private void runCommand(string cmd, string args)
        {
            if (process != null)
            {
                // A test still running is killed before a new one starts. Kill can throw if the
                // process has already ended, and that is ignored.
                try { process.Kill(); } catch { }
                process.Dispose();
                process = null;
            }

            process = new Process();
            process.StartInfo.FileName = cmd;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;

            // Without this the Exited event is never raised, and the controls would stay disabled
            // after the test.
            process.EnableRaisingEvents = true;
            process.OutputDataReceived += new DataReceivedEventHandler(OutputHandler);
            process.ErrorDataReceived += new DataReceivedEventHandler(OutputHandler);
            process.Exited += new EventHandler(Process_Exited);

            try
            {
                process.Start();
                // Asynchronous line reading can only begin after Start; each line then raises
                // OutputHandler.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception e)
            {
                // If the executable cannot start, the busy state is undone here and the error is
                // shown in the output area.
                output_busy_label.Visibility = Visibility.Hidden;
                output_area.Visibility = Visibility.Visible;
                start_button.IsEnabled = true;
                test_protocol.IsEnabled = true;
                output_area.Text = "Error: " + e.Message;
            }
        }

        private void Process_Exited(object sender, EventArgs e)
        {

            try { process.Dispose(); } catch { }
            process = null;

            // Exited is raised off the UI thread, so the control changes are posted to the
            // dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() => {
                output_busy_label.Visibility = Visibility.Hidden;
                output_area.Visibility = Visibility.Visible;
                start_button.IsEnabled = true;
                test_protocol.IsEnabled = true;
            }));
        }

        void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() => {
                // Data is null when a stream closes, which appends an empty line.
                output_area.Text += outLine.Data + "\r\n"; 
            }));
        }
    }
}
