/*
 * Modal password prompt: each activation puts focus in the password box, OK or Cancel sets
 * DialogResult to true or false and closes, and the caller reads EnteredPassword afterwards.
 */
using System;
using System.Windows;

namespace DefaultUI
{
    /// <summary>
    /// Interaction logic for PasswordPromptWindow.xaml
    /// </summary>
    internal partial class PasswordPromptWindow : Window
    {
        public PasswordPromptWindow()
        {
            InitializeComponent();
            this.Activated +=new EventHandler(PasswordPromptWindow_Activated);
        }

        private void PasswordPromptWindow_Activated(object sender, EventArgs e)
        {
            Password.Focus();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult true is what makes ShowDialog return true for the caller.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public string EnteredPassword
        {
            get { return Password.Password; }
        }
    }
}
