/*
 * Settings tab control that keeps its owning settings window and a one-time loaded flag, saves the
 * configuration through Status.SaveConfig when an image is clicked, and raises a hovered image to
 * full opacity while dropping it to half on leave; Init is empty.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;




namespace TalroLix.SettingsTabs
{
    /// <summary>
    /// Interaction logic for Keyboard.xaml
    /// </summary>
    public partial class Keyboard : System.Windows.Controls.UserControl
    {

        private AppSettings owner;
        private bool loaded = false;

        public Keyboard(AppSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree, so the flag makes
            // any setup here run once per instance.
            if (loaded) return;

            loaded = true;
        }

        public void Init(string tab)
        {
        }

        private void Save()
        {
            Status.SaveConfig();
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Save();
        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // If the sender is not an Image, the cast gives null and the opacity assignment
                // throws, which the empty catch absorbs.
                Image img = sender as Image;
                img.Opacity = 1.0;
            }
            catch (Exception ex)
            {
            }
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Image img = sender as Image;
                // Half opacity is the resting look that MouseEnter lifts to 1.0.
                img.Opacity = 0.50;
            }
            catch (Exception ex)
            {
            }
        }
    }
}
