using System.Windows;
using System.Windows.Controls;

namespace TalroLix.SettingsTabs
{
    public partial class AppInterface : UserControl
    {
        /// <summary>
        /// Owning settings window; kept but not read in this class.
        /// </summary>
        AppSettings owner;

        public AppInterface(AppSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }

        private bool loaded = false;
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded == true) { return; }
            loaded = true;
        }

        /// <summary>
        /// Fills the check boxes from Status each time the page is shown.
        /// </summary>
        public void Init(string tab)
        {
            save_status.Content = "";

            dontcheckupdates_option.IsChecked = Status.dontcheckupdates;
            restore_position_option.IsChecked = Status.restore_position_option;
            show_restream_window_option.IsChecked = Status.show_restream_window_option;
            hide_osd_option.IsChecked = Status.doNotShowOSD;
        }

        /// <summary>
        /// Copies the check boxes into Status and persists them. PlayerWindow reads the update
        /// and position options at start; the other two are read while running.
        /// </summary>
        private void Save()
        {
            Status.dontcheckupdates = (bool)dontcheckupdates_option.IsChecked;
            Status.restore_position_option = (bool)restore_position_option.IsChecked;
            Status.show_restream_window_option = (bool)show_restream_window_option.IsChecked;
            Status.doNotShowOSD = (bool)hide_osd_option.IsChecked;

            if (Status.SaveConfig())
            {
                save_status.Content = "success";
            }
            else
            {
                save_status.Content = "failed";
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }
    }
}
