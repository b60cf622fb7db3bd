/*
 * A settings tab for choosing the local camera connection type and its debug flag, and for
 * watching local server output. Init copies the type and flag from Status into the combo box and
 * checkbox, and Save maps them back and persists them through Status.SaveConfig. While the control
 * is loaded, a one-second timer copies LocalServer.output_text into the output box. Picking
 * certain camera types shows a USB setup block, and a button launches zadig.exe.
 */
using System;
using System.Diagnostics;

using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.SettingsTabs
{
  public partial class Cameras : UserControl
  {
    private AppSettings owner;
    private bool loaded = false;

    /// <summary>
    /// Shared by every instance of this tab, so at most one refresh timer is referenced at a time.
    /// </summary>
    private static System.Timers.Timer timer;
    /// <summary>
    /// Holds the timer this instance created, so Unloaded can tell whether that timer is still the
    /// shared one.
    /// </summary>
    private System.Timers.Timer ownTimer;

    public Cameras(AppSettings owner)
    {
      this.owner = owner;
      this.InitializeComponent();
      this.Unloaded += Cameras_Unloaded;
    }

    private void Cameras_Unloaded(object sender, RoutedEventArgs e)
    {
      loaded = false;
      // Only the instance whose timer is still the shared one stops it. If a newer instance has
      // replaced it, that newer timer keeps running. Resetting loaded lets a later Loaded start a
      // fresh timer.
      if (timer != null && timer == ownTimer)
      {
        timer.Stop();
        timer.Dispose();
        timer = null;
      }
    }

    private void Grid_Loaded(object sender, RoutedEventArgs e)
    {
      if (loaded)
        return;

      loaded = true;

      // The timer is static, so a second Cameras instance stops the first timer before replacing
      // the reference. The loaded flag only stops repeat starts within one instance.
      if (timer != null)
      {
        timer.Stop();
        timer.Dispose();
      }
      timer = new System.Timers.Timer(1000);
      ownTimer = timer;
      timer.Elapsed += new ElapsedEventHandler(timer_Tick);
      timer.Start();
    }

    /// <summary>
    /// The combo index order is not the enum order: Osmo sits at 5 while Pocket2 and RenroTec take
    /// 3 and 4. This switch, the one in Save and the item order in the XAML must change together.
    /// </summary>
    public void Init(string tab)
    {
      int index = 0;
      switch (Status.localConnectionType)
      {
        case (Types.LocalServerType.None):
          index = 0;
          break;
        case (Types.LocalServerType.OsmoAction):
          index = 1;
          break;
        case (Types.LocalServerType.PocketOsmo):
          index = 2;
          break;
        case (Types.LocalServerType.Osmo):
          index = 5;
          break;
        case (Types.LocalServerType.Pocket2):
          index = 3;
          break;
        case (Types.LocalServerType.RenroTec):
          index = 4;
          break;
        case (Types.LocalServerType.FpvGoggles):
          index = 6;
          break;
        case (Types.LocalServerType.Insta360):
          index = 7;
          break;
        case (Types.LocalServerType.Goggles3Usba):
          index = 8;
          break;
      }

      direct_camera_type.SelectedIndex = index;
      direct_camera_debug.IsChecked = Status.localConnectionDebug;

      save_status.Content = "";
    }

    /// <summary>
    /// Elapsed is raised off the UI thread, so the text box update is queued on the application
    /// dispatcher. Any exception while setting the text is swallowed.
    /// </summary>
    private void timer_Tick(object sender, EventArgs e)
    {
      System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Threading.ThreadStart)delegate ()
      {
        try
        {
          output_textbox.Text = LocalServer.output_text;
        }
        catch { }
      });
    }

    private void Save()
    {
      // No selection (-1) or an index outside 1 to 8 leaves the value as None. For example, index
      // 5 maps to Osmo, the reverse of Init's mapping.
      int index = direct_camera_type.SelectedIndex;

      Types.LocalServerType value = Types.LocalServerType.None;

      switch (index)
      {
        case 1:
          value = Types.LocalServerType.OsmoAction;
          break;
        case 2:
          value = Types.LocalServerType.PocketOsmo;
          break;
        case 3:
          value = Types.LocalServerType.Pocket2;
          break;
        case 4:
          value = Types.LocalServerType.RenroTec;
          break;
        case 5:
          value = Types.LocalServerType.Osmo;
          break;
        case 6:
          value = Types.LocalServerType.FpvGoggles;
          break;
        case 7:
          value = Types.LocalServerType.Insta360;
          break;
        case 8:
          value = Types.LocalServerType.Goggles3Usba;
          break;
      }

      Status.localConnectionType = value;
      // IsChecked is a nullable bool, and Value needs it to be set, so this assumes the checkbox
      // is never left indeterminate.
      Status.localConnectionDebug = direct_camera_debug.IsChecked.Value;

      // The label reports the boolean result of SaveConfig, and the settings stay in Status
      // whichever way it goes.
      if (Status.SaveConfig())
        save_status.Content = "success";
      else
        save_status.Content = "failed";
    }

    private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      Save();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // The bare file name is resolved by the operating system. Any failure to start it, not
        // only a missing file, shows the same message.
        Process.Start("zadig.exe");
      }
      catch
      {
        MessageBox.Show("Can't find file zadig.exe", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    private void direct_camera_type_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Starting at -1 means a failed cast falls to the default case and collapses the USB block.
      int selected = -1;

      try
      {
        selected = ((ComboBox)sender).SelectedIndex;
      }
      catch { }

      // By Save's mapping, 6 and 7 are FpvGoggles and Insta360, the only selections that show the
      // USB block. Index 8 collapses it.
      switch (selected)
      {
        case 6:
        case 7:
          usb_config_block.Visibility = Visibility.Visible;
          break;
        default:
          usb_config_block.Visibility = Visibility.Collapsed;
          break;
      }
    }
  }
}
