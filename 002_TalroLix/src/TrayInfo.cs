/*
 * Creates the notification-area icon and its menu, and shows status text and balloon tips on it.
 * Restore position puts the player window back at a fixed size and place and realigns the overlay
 * to it. Exit hides the icon and closes the player window, shutting the application down directly
 * if that close throws. Init must run before the other methods, which use trayIcon without a null
 * check.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace TalroLix
{
    public static class TrayInfo
    {
        private static System.Windows.Forms.NotifyIcon trayIcon;

        public static void Init()
        {
            trayIcon = new System.Windows.Forms.NotifyIcon();
            trayIcon.Icon = Common.LoadIconFromResource("/icon-rounded-black.ico");
            trayIcon.Visible = true;
            trayIcon.Text = "TalroLix";

            // Context menu for the tray icon
            System.Windows.Forms.ContextMenuStrip trayMenu = new System.Windows.Forms.ContextMenuStrip();

            System.Windows.Forms.ToolStripMenuItem windowMenu = new System.Windows.Forms.ToolStripMenuItem("Window");
            windowMenu.DropDownItems.Add("Restore position", null, (s, e) =>
            {
                // The small video window goes to 100, 50, and the player window to 200, 200 at
                // 1200 × 700.
                Status.overlay.player.videoWindow.SetSmallWindowPosition(100, 50);
                Status.overlay.player.Show();
                Status.overlay.player.WindowState = System.Windows.WindowState.Normal;
                Status.overlay.player.Left = 200;
                Status.overlay.player.Top = 200;
                Status.overlay.player.Width = 1200;
                Status.overlay.player.Height = 700;
                Status.overlay.Show();
                // SetPosition takes top before left, so the player's Top is passed first.
                Status.overlay.SetPosition(Status.overlay.player.Top, Status.overlay.player.Left, Status.overlay.player.Width, Status.overlay.player.Height);

            });

            trayMenu.Items.Add(windowMenu);

            trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            trayMenu.Items.Add("Exit", null, (s, e) =>
            {
                trayIcon.Visible = false;
                try
                {
                    Status.overlay.player.Close();
                }
                catch
                {
                    // Reached only when closing the player window threw, so the application is
                    // ended directly instead.
                    System.Windows.Application.Current.Shutdown();
                }
            });

            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.DoubleClick += (s, e) =>
            {
            };
        }

        public static void Close()
        {
            trayIcon.Visible = false;
            trayIcon.Dispose();
            trayIcon = null;
        }

        public static void UpdateTrayStatus(string status)
        {
            // The tooltip is a fixed name line followed by the status; the same status also
            // appears in a balloon for 2000 ms.
            trayIcon.Text = "Melbevik\n" + status; // tool tip
            trayIcon.BalloonTipTitle = "Status";
            trayIcon.BalloonTipText = status;
            trayIcon.ShowBalloonTip(2000);
        }

        public static void ShowNotification(string message)
        {
            trayIcon.BalloonTipTitle = "Melbevik";
            trayIcon.BalloonTipText = "Connected to drone";
            trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            trayIcon.ShowBalloonTip(1000);
        }
    }
}
