using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using WordOllama.lib;

namespace WordOllama.NewUI
{
    /// <summary>
    /// HTML 预览窗口：在 WebView2 中显示生成的页面
    /// </summary>
    public partial class WebViewWindow : Window
    {
        public WebViewWindow()
        {
            InitializeComponent();
            ThemeManager.ApplyTheme(this.Resources);
            // WebView2 keeps its data beside the host exe unless told otherwise, and Word's
            // program folder is not writable.
            webView.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama", "WebView2")
            };
        }

        /// <summary>
        /// Called before Show(); the page is shown once the WebView2 core has started.
        /// </summary>
        public async void UpdateWebView(string html)
        {
            try
            {
                await webView.EnsureCoreWebView2Async();
                webView.NavigateToString(html);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.运行HTML失败}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
