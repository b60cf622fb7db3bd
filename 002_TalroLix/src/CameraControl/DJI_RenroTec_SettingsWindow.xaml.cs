/*
 * Settings window that reports its own closing through onClosed, which the owner uses to drop its
 * reference so that a later toggle opens a new window. Parse raises locked while values are
 * applied, so ComboSelectionChanged ignores selection changes made by code rather than by the
 * user. Control handlers dispatch on the sender's Name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_RenroTec_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_RenroTec_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;

        bool locked = false;

        public DJI_RenroTec_SettingsWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Raised on any close, including a Close called by the owner, so the owner's reference is
        /// cleared either way.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (onClosed != null)
            {
                onClosed();
            }
        }
        public void Parse(string param, string value)
        {
            locked = true;


            locked = false;
        }

        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked == true) return;

            ComboBox item = (ComboBox)sender;
            string selection = ((ComboBoxItem)item.SelectedItem).Content.ToString();
            string name = item.Name;

            switch (name)
            {

            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            switch (name)
            {

            }
        }

        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            CheckBox item = (CheckBox)sender;

            bool checkedType = (bool)item.IsChecked;
            string name = item.Name;

            switch (name)
            {

            }
        }
    }
}
