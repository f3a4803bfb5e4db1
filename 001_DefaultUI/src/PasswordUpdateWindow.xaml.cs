/*
 * Modal password-change dialog: activation focuses the old-password box, and OK closes with
 * DialogResult true only when the new password matches its confirmation. The caller then reads
 * OldPassword and NewPassword.
 */
using System;
using System.Windows;

namespace DefaultUI
{
	/// <summary>
	/// Interaction logic for PasswordUpdateWindow.xaml
	/// </summary>
	partial class PasswordUpdateWindow : Window
	{
		public PasswordUpdateWindow()
		{
			this.InitializeComponent();
            this.Activated +=new EventHandler(PasswordUpdateWindow_Activated);
		}

        private void PasswordUpdateWindow_Activated(object sender, EventArgs e)
        {
            OldPasswordEntry.Focus();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // This is an ordinal comparison, so two empty boxes count as a match. On a mismatch
            // the text from the AccountConfigPasswordMatchError resource is shown, focus returns
            // to the new-password box and the dialog stays open.
            if (PasswordEntry.Password != ConfirmPasswordEntry.Password)
            {
                string error = this.FindResource("AccountConfigPasswordMatchError") as string;
                MessageBox.Show(this, error, Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                PasswordEntry.Focus();
                return;
            }
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        public string OldPassword
        {
            get { return OldPasswordEntry.Password; }
        }

        public string NewPassword
        {
            get { return PasswordEntry.Password; }
        }
    }
}
