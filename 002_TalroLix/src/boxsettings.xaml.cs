/*
 * Presents a draggable settings window with a side menu of Border items. Each menu item swaps one
 * page control into menuitem_content. On first load every page is built with this window as its
 * owner. The opening item comes from the chapter argument, or else from the name last stored in
 * Status.prevBoxSettingsItem. Selecting an item highlights it, initialises its page, requests that
 * section of the remote configuration through NetworkHelper and hides the page. A 100 ms
 * DispatcherTimer then polls until a configuration string is present, shows the page and passes
 * the string to that page's ParseConfig.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalroLix.BoardSettingsTabs;

namespace TalroLix
{
    public partial class BoxSettings : Window
    {
        /// <summary>
        /// Both the hover colour and the selection highlight use this one brush, so a selected item
        /// looks the same as a hovered one.
        /// </summary>
        SolidColorBrush bgFill = new SolidColorBrush(Color.FromRgb(96, 96, 96));

        private PlayerWindow player;
        /// <summary>
        /// Set by the first Grid_Loaded so that the pages and the timer are built only once.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Menu item name to open on first load, such as "menu5". If it is empty, the name already
        /// held in Status is used.
        /// </summary>
        string chapter;
        /// <summary>
        /// Tab hint given to the page's Init only for the first selection; selections made with the
        /// mouse pass "" instead.
        /// </summary>
        string tab;
        /// <summary>
        /// Null until Grid_Loaded and again after Window_Closed, which is why every use goes
        /// through the null-conditional operator.
        /// </summary>
        private DispatcherTimer timer;

        /// <summary>
        /// The page fields stay null until Grid_Loaded builds them, so SelectMenu and Timer_Tick
        /// only work once the grid has loaded.
        /// </summary>
        public Info info_dialog;
        public License license_dialog;
        public WiFi wifi_dialog;
        public SystemItem system_dialog;
        public BoardSettingsTabs.Camera camera_dialog;
        public Display display_dialog;
        public Streaming streaming_dialog;
        public Recording recording_dialog;
        public RC rc_dialog;
        public RCOut rcout_dialog;
        public Gimbal gimbal_dialog;
        public VideoAudio videoaudio_dialog;
        public Ethernet etherner_dialog;
        public AutoMovement automovement_dialog;
        public Zerotier zerotier_dialog;
        public MotorControl motorcontrol_dialog;
        public WiralLite wirallite_dialog;
        public Tailscale tailscale_dialog;
        public Controls controls_dialog;
        public LogoIntro logointro_dialog;
        public SecondaryDevice secondarydevice_dialog;

        /// <summary>
        /// Only stores the arguments; all page building and selection wait for Grid_Loaded.
        /// </summary>
        public BoxSettings(PlayerWindow player, string chapter, string tab)
        {
            this.player = player;
            this.chapter = chapter;
            this.tab = tab;

            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once, for example when an element re-enters the
            // visual tree. This guard keeps one set of pages and one timer.
            if (loaded) return;
            loaded = true;

            info_dialog = new Info(this);
            license_dialog = new License(this);
            wifi_dialog = new WiFi(this);
            system_dialog = new SystemItem(this);
            camera_dialog = new BoardSettingsTabs.Camera(this);
            display_dialog = new Display(this);
            streaming_dialog = new Streaming(this);
            recording_dialog = new Recording(this);
            rc_dialog = new RC(this);
            rcout_dialog = new RCOut(this);
            gimbal_dialog = new Gimbal(this);
            videoaudio_dialog = new VideoAudio(this);
            etherner_dialog = new Ethernet(this);
            automovement_dialog = new AutoMovement(this);
            zerotier_dialog = new Zerotier(this);
            motorcontrol_dialog = new MotorControl(this);
            wirallite_dialog = new WiralLite(this);
            tailscale_dialog = new Tailscale(this);
            // The Tailscale page is shown inside the Zerotier page's content host, so it must be
            // built before this assignment.
            zerotier_dialog.tailscale_content.Content = tailscale_dialog;
            controls_dialog = new Controls(this);
            logointro_dialog = new LogoIntro(this);
            secondarydevice_dialog = new SecondaryDevice(this);
            // A non-empty chapter replaces the stored selection; otherwise the item chosen last
            // time is reopened.
            if (!string.IsNullOrEmpty(chapter)) Status.prevBoxSettingsItem = chapter;

            // When PacketParser.app_type is 9, the menu2 and menu13 items are collapsed.
            if (PacketParser.app_type == 9)
            {
                menu2.Visibility = Visibility.Collapsed;
                menu13.Visibility = Visibility.Collapsed;
            }

            // The timer must exist before the selection below. SelectMenu calls ConfigRequest,
            // which starts it through timer?.Start; if the timer did not exist yet, the first page
            // would stay collapsed.
            timer = new DispatcherTimer();
            timer.Tick += Timer_Tick;
            // Five-argument TimeSpan (days, hours, minutes, seconds, milliseconds), giving a 100
            // ms polling interval.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 100);

            // Maps the stored name to its Border. Any other value, such as "" or "menu17", falls
            // to the default case and opens menu1. For example, chapter "menu5" with tab "x" calls
            // SelectMenu(menu5, "x").
            switch (Status.prevBoxSettingsItem)
            {
                case "menu1":
                    SelectMenu(menu1, tab);
                    break;
                case "menu2":
                    SelectMenu(menu2, tab);
                    break;
                case "menu3":
                    SelectMenu(menu3, tab);
                    break;
                case "menu4":
                    SelectMenu(menu4, tab);
                    break;
                case "menu5":
                    SelectMenu(menu5, tab);
                    break;
                case "menu6":
                    SelectMenu(menu6, tab);
                    break;
                case "menu7":
                    SelectMenu(menu7, tab);
                    break;
                case "menu8":
                    SelectMenu(menu8, tab);
                    break;
                case "menu9":
                    SelectMenu(menu9, tab);
                    break;
                case "menu10":
                    SelectMenu(menu10, tab);
                    break;
                case "menu20":
                    SelectMenu(menu20, tab);
                    break;
                case "menu11":
                    SelectMenu(menu11, tab);
                    break;
                case "menu21":
                    SelectMenu(menu21, tab);
                    break;
                case "menu12":
                    SelectMenu(menu12, tab);
                    break;
                case "menu13":
                    SelectMenu(menu13, tab);
                    break;
                case "menu14":
                    SelectMenu(menu14, tab);
                    break;
                case "menu15":
                    SelectMenu(menu15, tab);
                    break;
                case "menu16":
                    SelectMenu(menu16, tab);
                    break;
                case "menu18":
                    SelectMenu(menu18, tab);
                    break;
                case "menu19":
                    SelectMenu(menu19, tab);
                    break;
                default:
                    SelectMenu(menu1, tab);
                    break;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stopping and detaching the timer means no tick runs after the window is gone.
            // Setting it to null makes later ConfigRequest calls skip starting it.
            if(timer != null)
            {
                timer.Stop();
                timer.Tick -= Timer_Tick;
                timer = null;
            }
            try
            {
                // Tells the overlay that the window has closed; any exception is swallowed so that
                // closing always completes.
                Status.overlay.ShowBoxSettingsWindow(false, "", "");
            }
            catch
            {

            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only when the press lands on a bare Grid or Border, and menu items are
            // Borders, so they can move the window too. Input on other controls is left unhandled.
            if ((e.OriginalSource is Grid) || (e.OriginalSource is Border))
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    try
                    {
                        // DragMove throws InvalidOperationException when the left button is not
                        // down. The empty catch absorbs that and any other failure.
                        DragMove();
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                e.Handled = false;
            }
        }

        private void Window_button_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The cast assumes this handler is attached only to Image elements. Names other than
            // window_button_close do nothing.
            Image img = (Image)sender;

            switch (img.Name)
            {
                case "window_button_close":
                    Close();
                    break;
            }
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            Border b = (Border)sender;
            // Hover highlight, applied on every move while the pointer is over the item.
            b.Background = bgFill;
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            Border b = (Border)sender;
            // The item whose name matches the stored selection keeps its fill, so leaving it does
            // not clear the selection highlight.
            if (Status.prevBoxSettingsItem != b.Name) b.Background = Brushes.Transparent;
        }

        private void Border_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Border b = (Border)sender;
            // A click always passes an empty tab hint to the page.
            SelectMenu(b, "");
        }

        /// <summary>
        /// Clears every menu highlight and highlights the given item. Its name is stored in Status,
        /// which Timer_Tick and Border_MouseLeave read. The matching page is placed in
        /// menuitem_content, its Init gets the tab hint, and ConfigRequest asks for the section
        /// named in that case. The page is then collapsed until Timer_Tick sees a configuration.
        /// </summary>
        public void SelectMenu(Border item, string tab)
        {
            menu1.Background = Brushes.Transparent;
            menu2.Background = Brushes.Transparent;
            menu3.Background = Brushes.Transparent;
            menu4.Background = Brushes.Transparent;
            menu5.Background = Brushes.Transparent;
            menu6.Background = Brushes.Transparent;
            menu7.Background = Brushes.Transparent;
            menu8.Background = Brushes.Transparent;
            menu9.Background = Brushes.Transparent;
            menu10.Background = Brushes.Transparent;
            menu11.Background = Brushes.Transparent;
            menu12.Background = Brushes.Transparent;
            menu13.Background = Brushes.Transparent;
            menu14.Background = Brushes.Transparent;
            menu15.Background = Brushes.Transparent;
            menu16.Background = Brushes.Transparent;
            menu18.Background = Brushes.Transparent;
            menu19.Background = Brushes.Transparent;
            menu20.Background = Brushes.Transparent;
            menu21.Background = Brushes.Transparent;

            item.Background = bgFill;
            Border b = (Border)item;
            // This stored name is what Timer_Tick later switches on to decide which page parses
            // the configuration.
            Status.prevBoxSettingsItem = b.Name;

            // Becomes true only when a page was shown and a request sent. The default case clears
            // the content and leaves it visible.
            bool isSetted = false;

            switch (b.Name)
            {
                // Every case follows the same order: show the page, call Init with the tab hint,
                // request the named section, then mark the selection as set.
                case "menu1":
                    menuitem_content.Content = info_dialog;
                    info_dialog.Init(tab);
                    ConfigRequest("info");
                    isSetted = true;
                    break;
                case "menu2":
                    menuitem_content.Content = license_dialog;
                    license_dialog.Init(tab);
                    ConfigRequest("license");
                    isSetted = true;
                    break;
                case "menu3":
                    menuitem_content.Content = wifi_dialog;
                    wifi_dialog.Init(tab);
                    ConfigRequest("wifi");
                    isSetted = true;
                    break;
                case "menu4":
                    menuitem_content.Content = videoaudio_dialog;
                    videoaudio_dialog.Init(tab);
                    ConfigRequest("video");
                    isSetted = true;
                    break;
                case "menu5":
                    menuitem_content.Content = streaming_dialog;
                    streaming_dialog.Init(tab);
                    ConfigRequest("streaming");
                    isSetted = true;
                    break;
                case "menu6":
                    menuitem_content.Content = rc_dialog;
                    rc_dialog.Init(tab);
                    ConfigRequest("rc");
                    isSetted = true;
                    break;
                case "menu7":
                    menuitem_content.Content = system_dialog;
                    system_dialog.Init(tab);
                    ConfigRequest("system");
                    isSetted = true;
                    break;
                case "menu8":
                    menuitem_content.Content = camera_dialog;
                    camera_dialog.Init(tab);
                    ConfigRequest("camera");
                    isSetted = true;
                    break;
                case "menu9":
                    menuitem_content.Content = display_dialog;
                    display_dialog.Init(tab);
                    ConfigRequest("display");
                    isSetted = true;
                    break;
                case "menu10":
                    menuitem_content.Content = recording_dialog;
                    recording_dialog.Init(tab);
                    ConfigRequest("recording");
                    isSetted = true;
                    break;
                case "menu11":
                    menuitem_content.Content = gimbal_dialog;
                    gimbal_dialog.Init(tab);
                    ConfigRequest("gimbal");
                    isSetted = true;
                    break;
                case "menu12":
                    menuitem_content.Content = etherner_dialog;
                    etherner_dialog.Init(tab);
                    ConfigRequest("ethernet");
                    isSetted = true;
                    break;
                case "menu13":
                    menuitem_content.Content = automovement_dialog;
                    automovement_dialog.Init(tab);
                    ConfigRequest("automovement");
                    isSetted = true;
                    break;
                case "menu14":
                    menuitem_content.Content = zerotier_dialog;
                    zerotier_dialog.Init(tab);
                    // The section name depends on which inner tab of the Zerotier page is
                    // selected. Timer_Tick makes the same test to pick the page that parses the
                    // reply.
                    ConfigRequest(zerotier_dialog.tab_tailscale.IsSelected ? "tailscale" : "zerotier");
                    isSetted = true;
                    break;
                case "menu15":
                    menuitem_content.Content = motorcontrol_dialog;
                    motorcontrol_dialog.Init(tab);
                    ConfigRequest("servocontrol");
                    isSetted = true;
                    break;
                case "menu16":
                    menuitem_content.Content = wirallite_dialog;
                    wirallite_dialog.Init(tab);
                    ConfigRequest("wirallite");
                    isSetted = true;
                    break;
                case "menu17":
                    menuitem_content.Content = tailscale_dialog;
                    tailscale_dialog.Init(tab);
                    ConfigRequest("tailscale");
                    isSetted = true;
                    break;
                case "menu18":
                    menuitem_content.Content = controls_dialog;
                    controls_dialog.Init(tab);
                    ConfigRequest("controls");
                    isSetted = true;
                    break;
                case "menu19":
                    menuitem_content.Content = logointro_dialog;
                    logointro_dialog.Init(tab);
                    ConfigRequest("logointro");
                    isSetted = true;
                    break;
                case "menu20":
                    menuitem_content.Content = secondarydevice_dialog;
                    secondarydevice_dialog.Init(tab);
                    ConfigRequest("secondarydevice");
                    isSetted = true;
                    break;
                case "menu21":
                    menuitem_content.Content = rcout_dialog;
                    rcout_dialog.Init(tab);
                    ConfigRequest("rcout");
                    isSetted = true;
                    break;
                default:
                    menuitem_content.Content = null;
                    break;
            }

            // Hiding the page here pairs with Timer_Tick, which makes it visible again once a
            // configuration string exists.
            if (isSetted) menuitem_content.Visibility = Visibility.Collapsed;
        }

        private void Window_button_close_MouseEnter(object sender, MouseEventArgs e)
        {
            Image img = (Image)sender;
            // The close button is fully opaque while hovered and drops back to 0.5 on leave.
            img.Opacity = 1.0;
        }

        private void Window_button_close_MouseLeave(object sender, MouseEventArgs e)
        {
            Image img = (Image)sender;
            img.Opacity = 0.5;
        }

        /// <summary>
        /// Polls every 100 ms after a ConfigRequest. When a configuration object and a non-empty
        /// string are both present, it stops first, so the page parses once per request. It then
        /// shows the content and passes the string to the page whose menu name is stored in Status.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if(NetworkHelper.boardConfig != null && !String.IsNullOrEmpty(NetworkHelper.boardConfigString))
            {
                timer?.Stop();
                menuitem_content.Visibility = Visibility.Visible;
                // Names without a case, including an empty selection, leave the content visible
                // without parsing anything.
                switch (Status.prevBoxSettingsItem)
                {
                    case "menu1":
                        info_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu2":
                        license_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu3":
                        wifi_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu4":
                        videoaudio_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu5":
                        streaming_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu6":
                        rc_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu7":
                        system_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu8":
                        camera_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu9":
                        display_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu10":
                        recording_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu11":
                        gimbal_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu12":
                        etherner_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu13":
                        automovement_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu14":
                        // Uses the same inner-tab test as SelectMenu, so the Tailscale or Zerotier
                        // page parses according to which one is selected now.
                        if (zerotier_dialog.tab_tailscale.IsSelected) tailscale_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        else zerotier_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu15":
                        motorcontrol_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu16":
                        wirallite_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu17":
                        tailscale_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu18":
                        controls_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu19":
                        logointro_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu20":
                        secondarydevice_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                    case "menu21":
                        rcout_dialog.ParseConfig(NetworkHelper.boardConfigString);
                        break;
                }
            }

            // Polling also stops when there is no configuration object and
            // NetworkHelper.periodicSendCounter is 0. The page then stays collapsed until another
            // ConfigRequest starts the timer.
            if(NetworkHelper.boardConfig == null && NetworkHelper.periodicSendCounter == 0) timer?.Stop();
        }

        /// <summary>
        /// Public, so the page controls holding this window can call it too. It sends the request
        /// through NetworkHelper and then starts polling; after Window_Closed the timer is null and
        /// only the request is sent.
        /// </summary>
        public void ConfigRequest(string chapter)
        {
            NetworkHelper.RemoteConfigRequest(chapter);
            timer?.Start();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window. Marking the key as handled stops it from being processed
            // further.
            if(e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
