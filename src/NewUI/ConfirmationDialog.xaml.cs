/*
 * Shows a titled message and closes with a true dialog result on confirm. If the box is checked,
 * it first passes the key to ConfirmationManager.SuppressPrompt.
 */
using System.Windows;
using WordOllama.lib;

namespace WordOllama.NewUI
{
    /// <summary>
    /// 确认对话框：确定时 ShowDialog() 返回 true；勾选“不再询问”后该类确认不再弹出
    /// </summary>
    public partial class ConfirmationDialog : Window
    {
        private readonly string _confirmationKey;

        public ConfirmationDialog(string message, string title, string confirmationKey)
        {
            InitializeComponent();
            ThemeManager.ApplyTheme(this.Resources);
            Title = title;
            MessageText.Text = message;
            _confirmationKey = confirmationKey;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (DontAskAgainCheckBox.IsChecked == true)
            {
                // Suppression is recorded only on confirm; closing the window any other way
                // records nothing.
                ConfirmationManager.SuppressPrompt(_confirmationKey);
            }
            DialogResult = true;
        }
    }
}
