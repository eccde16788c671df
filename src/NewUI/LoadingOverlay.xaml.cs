/*
 * Covers its area with a loading message: Show makes the overlay root visible with default or
 * given text, Hide collapses it, and IsVisible reports that root's state.
 */
using System.Windows;
using System.Windows.Controls;

namespace WordOllama.NewUI
{
    public partial class LoadingOverlay : UserControl
    {
        public LoadingOverlay()
        {
            InitializeComponent();
        }

        public void Show()
        {
            Show("加载中，请耐心等待...");
        }

        public void Show(string message)
        {
            MessageText.Text = message;
            this.OverlayRoot.Visibility = Visibility.Visible;
        }

        public void Hide()
        {
            this.OverlayRoot.Visibility = Visibility.Collapsed;
        }

        public bool IsVisible => this.OverlayRoot.Visibility == Visibility.Visible;
    }
}
