using System;
using System.Linq;
using System.Windows;
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;

namespace WordOllama.lib
{
    /// <summary>
    /// 主题管理：加载项没有 App.xaml，由各窗口把 MaterialDesign 资源合并进自己的资源字典
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// 主题在亮色与暗色之间切换后触发
        /// </summary>
        public static event EventHandler ThemeChanged;

        /// <summary>
        /// 按 SharedSettings.themeType 合并 MaterialDesign 的主题画刷与默认样式。
        /// A dictionary that already holds them gets its theme switched instead of a second copy.
        /// </summary>
        public static void ApplyTheme(ResourceDictionary resources)
        {
            var baseTheme = Forms.SharedSettings.themeType == "Dark" ? BaseTheme.Dark : BaseTheme.Light;
            var bundledTheme = resources.MergedDictionaries.OfType<BundledTheme>().FirstOrDefault();
            if (bundledTheme == null)
            {
                resources.MergedDictionaries.Add(new BundledTheme { BaseTheme = baseTheme, PrimaryColor = PrimaryColor.Indigo, SecondaryColor = SecondaryColor.Teal });
                resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme.Defaults.xaml")
                });
            }
            else if (bundledTheme.BaseTheme != baseTheme)
            {
                bundledTheme.BaseTheme = baseTheme;
                ThemeChanged?.Invoke(null, EventArgs.Empty);
            }
        }
    }
}
