using System.Windows;

namespace TalroLix.UserInterface
{
	/// <summary>
	/// Help text over the video. Overlay puts it in secondaryControl and toggles it with ShowHelp.
	/// </summary>
	public partial class HelpInterface : System.Windows.Controls.UserControl
	{
		private Overlay overlay;

		private bool active = false;

		public HelpInterface(Overlay overlay)
		{
			this.overlay = overlay;
			InitializeComponent();
		}

		public bool isActive()
		{
			return active;
		}

		public void Show()
		{
			active = true;
			Visibility = Visibility.Visible;
		}

		public void Hide()
		{
			active = false;
			Visibility = Visibility.Collapsed;
		}

		// Closes through ShowHelp, so Overlay also empties and collapses secondaryControl
		private void Close_Click(object sender, RoutedEventArgs e)
		{
			overlay.ShowHelp();
		}
	}
}
