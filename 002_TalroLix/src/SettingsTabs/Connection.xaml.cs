/*
 * A settings tab that copies connection options from Status into its controls in Init and writes
 * them back in Save. Save then persists them with Status.SaveConfig and shows the result in a
 * label.
 */
using System.Windows;
using System.Windows.Controls;

using System.Drawing.Imaging;

namespace TalroLix.SettingsTabs
{
  public partial class Connection : UserControl
  {
    private AppSettings owner;
    private bool loaded = false;

    public Connection( AppSettings owner)
    {
      this.owner = owner;
      this.InitializeComponent();
    }

    /// <summary>
    /// The flag is set here but gates no other work in this class.
    /// </summary>
    private void Grid_Loaded(object sender, RoutedEventArgs e)
    {
      if (loaded) return;

      loaded = true;
    }

    public void Init(string tab)
    {
      // A stored ConnectionType other than 0 or 1 leaves both options unchecked.
      connectionType0.IsChecked = Status.ConnectionType == 0;
      connectionType1.IsChecked = Status.ConnectionType == 1;
      connectionType1addr.Text = Status.ConnectionAddr;

      autoconnect.IsChecked = Status.AutoConnectFirst;

      telemetryonly.IsChecked = Status.telemetryonly;

      usetcp.IsChecked = Status.usetcp;

      save_status.Content = "";
    }

    private void Save()
    {
      Status.AutoConnectFirst = autoconnect.IsChecked.Value;
      Status.telemetryonly = telemetryonly.IsChecked.Value;
      Status.usetcp = usetcp.IsChecked.Value;

      int connType = 0;

      // If neither option is checked the type stays 0, and if both are checked the later test
      // wins, giving 1.
      if (connectionType0.IsChecked.Value) connType = 0;
      if (connectionType1.IsChecked.Value) connType = 1;
      Status.ConnectionType = connType;

      // The address text is stored whichever connection type is chosen.
      Status.ConnectionAddr = connectionType1addr.Text;

      if (Status.SaveConfig())
        save_status.Content = "success";
      else
        save_status.Content = "failed";
    }

    private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      Save();
    }
  }
}
