/*
 * Runs the app's settings window: a column of menu borders (menu1 to menu11) that swaps one tab
 * control at a time into menuitem_content. Grid_Loaded builds every tab control once and opens the
 * requested or last-used menu. SelectMenu is the single path for switching tabs, whether from
 * startup or a click. The selection is remembered in the shared Status.prevSettingsItem, so a
 * later instance reopens where the user left off. Closing the window reports back through
 * Status.overlay. The window draws its own chrome: dragging, close and minimize icons, and Escape
 * handling.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TalroLix.SettingsTabs;
using TalroLix.Properties;

namespace TalroLix
{
    /// <summary>
    /// Interaction logic for AppSettings.xaml
    /// </summary>
    public partial class AppSettings : Window
    {
        /// <summary>
        /// Owning player window; the minimize icon minimizes this window, not the settings window.
        /// </summary>
        public PlayerWindow player;
        /// <summary>
        /// Guards Grid_Loaded so the tab controls are built and a menu is chosen only on the first
        /// Loaded event.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Menu border name to open first, such as "menu7"; an empty value reopens the last menu
        /// recorded in Status.prevSettingsItem.
        /// </summary>
        string chapter = "";
        /// <summary>
        /// Passed unchanged to every tab's Init, both on the first selection and on each later menu
        /// click.
        /// </summary>
        string tab = "";
        Cameras cameras_dialog;
        Connection connection_dialog;
        SettingsTabs.Restreaming restreaming_dialog;
        SettingsTabs.Keyboard keyboard_dialog;
        SettingsTabs.Joystick joystick_dialog;
        AppInterface interface_dialog;
        Video video_dialog;
        SettingsTabs.Tracking tracking_dialog;
        SettingsTabs.VoiceAlerts voice_alerts_dialog;
        SettingsTabs.JoystickCustom joystick_custom_dialog;

        /// <summary>
        /// A single shared brush paints both the hovered and the selected menu item, so the two
        /// look the same.
        /// </summary>
        SolidColorBrush bgFill = new SolidColorBrush(Color.FromRgb(0x10, 0x10, 0x10));

        /// <summary>
        /// Only stores the arguments; tab creation and menu selection wait for Grid_Loaded.
        /// </summary>
        public AppSettings(PlayerWindow player, string chapter, string tab)
        {
            this.player = player;
            this.chapter = chapter;
            this.tab = tab;
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;

            // Each tab control gets this window and is kept for the window's lifetime. SelectMenu
            // reads these fields, so it must not run before this point.
            cameras_dialog = new Cameras(this);
            connection_dialog = new Connection(this);
            restreaming_dialog = new SettingsTabs.Restreaming(this);
            keyboard_dialog = new SettingsTabs.Keyboard(this);
            joystick_dialog = new SettingsTabs.Joystick(this);
            interface_dialog = new AppInterface(this);
            video_dialog = new Video(this);
            tracking_dialog = new SettingsTabs.Tracking(this);
            voice_alerts_dialog = new SettingsTabs.VoiceAlerts(this);
            joystick_custom_dialog = new SettingsTabs.JoystickCustom(this);

            // A non-empty chapter replaces the remembered item. For example, chapter "" with a
            // remembered "menu7" opens the Video tab, while chapter "menu9" opens Cameras and
            // records it.
            if (!string.IsNullOrEmpty(chapter))
                Status.prevSettingsItem = chapter;

            // "menu4" has no case here, so a remembered or requested "menu4" opens menu1, as does
            // any unknown name.
            switch (Status.prevSettingsItem)
            {
                case "menu1":
                    SelectMenu(menu1);
                    break;
                case "menu2":
                    SelectMenu(menu2);
                    break;
                case "menu3":
                    SelectMenu(menu3);
                    break;
                case "menu5":
                    SelectMenu(menu5);
                    break;
                case "menu6":
                    SelectMenu(menu6);
                    break;
                case "menu7":
                    SelectMenu(menu7);
                    break;
                case "menu8":
                    SelectMenu(menu8);
                    break;
                case "menu9":
                    SelectMenu(menu9);
                    break;
                case "menu10":
                    SelectMenu(menu10);
                    break;
                case "menu11":
                    SelectMenu(menu11);
                    break;
                default:
                    SelectMenu(menu1);
                    break;
            }
        }

        /// <summary>
        /// Tells the overlay the settings window is gone. Any exception from that call is ignored
        /// so that closing always completes.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                Status.overlay.ShowSettingsWindow(false, "", "");
            }
            catch { }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // Only a press on a bare Grid or Border surface drags the window; presses on other
            // elements are left to them.
            if (e.OriginalSource is Grid || e.OriginalSource is Border)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    try
                    {
                        // The try around DragMove keeps a throw from the drag call out of the
                        // mouse handler.
                        DragMove();
                    }
                    catch { }
                }
            }
            else
            {
                e.Handled = false;
            }
        }

        private void window_button_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the image named window_button_close acts; any other name does nothing.
            switch ((sender as Image).Name)
            {
                case "window_button_close":
                    Close();
                    break;
            }
        }

        private void WindowButtonIcon_MouseMove(object sender, MouseEventArgs e)
        {
            (sender as Image).Opacity = 1.0;
        }

        private void WindowButtonIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// Dispatches on the clicked image's name; other names are ignored.
        /// </summary>
        private void PanelIconClicked(object sender, MouseButtonEventArgs e)
        {
            switch ((sender as Image).Name)
            {
                case "closebuttonIcon":
                    Close();
                    break;
                case "minimizebuttonIcon":
                    player.WindowState = WindowState.Minimized;
                    break;
            }           
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            Border g = (Border)sender;
            g.Background = bgFill;
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            Border g = (Border)sender;
            // On leave, the hover fill is cleared only for items that are not the current
            // selection, so the selected item keeps its highlight.
            if (Status.prevSettingsItem != g.Name)
                g.Background = System.Windows.Media.Brushes.Transparent;
        }

        private void Border_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Border g = (Border)sender;
            SelectMenu(g);
        }

        /// <summary>
        /// Clears all eleven menu items, highlights the chosen one, records it, and shows its tab.
        /// The menu-to-tab mapping is not in numeric order; for example, menu1 is Connection and
        /// menu9 is Cameras.
        /// </summary>
        private void SelectMenu(Border item)
        {
            menu1.Background = System.Windows.Media.Brushes.Transparent;
            menu2.Background = System.Windows.Media.Brushes.Transparent;
            menu3.Background = System.Windows.Media.Brushes.Transparent;
            menu4.Background = System.Windows.Media.Brushes.Transparent;
            menu5.Background = System.Windows.Media.Brushes.Transparent;
            menu6.Background = System.Windows.Media.Brushes.Transparent;
            menu7.Background = System.Windows.Media.Brushes.Transparent;
            menu8.Background = System.Windows.Media.Brushes.Transparent;
            menu9.Background = System.Windows.Media.Brushes.Transparent;
            menu10.Background = System.Windows.Media.Brushes.Transparent;
            menu11.Background = System.Windows.Media.Brushes.Transparent;

            // menu4 is highlighted and recorded like the others, but it falls to the default case,
            // which empties the content area.
            item.Background = bgFill;
            Border g = item;
            Status.prevSettingsItem = g.Name;

            switch (g.Name)
            {
                case "menu1":
                    menuitem_content.Content = connection_dialog;
                    // The same control instance is shown again on each return to a menu, and Init
                    // runs again each time with the constructor's tab value.
                    connection_dialog.Init(tab);
                    break;
                case "menu2":
                    menuitem_content.Content = restreaming_dialog;
                    restreaming_dialog.Init(tab);
                    break;
                case "menu3":
                    menuitem_content.Content = keyboard_dialog;
                    keyboard_dialog.Init(tab);
                    break;
                case "menu5":
                    menuitem_content.Content = joystick_dialog;
                    joystick_dialog.Init(tab);
                    break;
                case "menu6":
                    menuitem_content.Content = interface_dialog;
                    interface_dialog.Init(tab);
                    break;
                case "menu7":
                    menuitem_content.Content = video_dialog;
                    video_dialog.Init(tab);
                    break;
                case "menu8":
                    menuitem_content.Content = tracking_dialog;
                    tracking_dialog.Init(tab);
                    break;
                case "menu9":
                    menuitem_content.Content = cameras_dialog;
                    cameras_dialog.Init(tab);
                    break;
                case "menu10":
                    menuitem_content.Content = voice_alerts_dialog;
                    voice_alerts_dialog.Init(tab);
                    break;
                case "menu11":
                    menuitem_content.Content = joystick_custom_dialog;
                    joystick_custom_dialog.Init(tab);
                    break;
                default:
                    menuitem_content.Content = null;
                    break;
            }
        }

        private void Window_button_close_MouseEnter(object sender, MouseEventArgs e)
        {
            ((Image)sender).Opacity = 1.0;
        }

        private void Window_button_close_MouseLeave(object sender, MouseEventArgs e)
        {
            ((Image)sender).Opacity = 0.5;
        }

        /// <summary>
        /// Escape closes the window, which also raises Window_Closed and its overlay notification.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
