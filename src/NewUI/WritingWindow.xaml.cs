/*
 * Opens the writing tools window with the current theme and binds it to a fresh WritingViewModel,
 * so no state carries over between openings.
 */
using System.Windows;
using WordOllama.lib;
using WordOllama.ViewModels;

namespace WordOllama.NewUI
{
    /// <summary>
    /// 写作工具：扩写、润色、精简、续写、总结、纠错、合同改写与风险分析，由 WritingViewModel 处理
    /// </summary>
    public partial class WritingWindow : Window
    {
        public WritingWindow()
        {
            InitializeComponent();
            ThemeManager.ApplyTheme(Resources);
            DataContext = new WritingViewModel();
        }
    }
}
