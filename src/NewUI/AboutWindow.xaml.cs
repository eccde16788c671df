/*
 * Shows an About dialog whose version label is built from the executing assembly's four-part
 * version, with a fixed fallback string when no version is available; OK closes it.
 */
using System.Reflection;
using System.Windows;

namespace WordOllama.NewUI
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version != null
                ? $"v{version.Major}.{version.Minor}.{version.Build}.{version.Revision}"
                : "v2.0.1.0";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
