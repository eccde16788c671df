/*
 * Translation panel that builds an instruction prompt from the chosen target language and the
 * input text. It sends the prompt through the add-in's model selector and shows the reply in the
 * output box.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace WordOllama.Forms
{
    /// <summary>
    /// translatorui.xaml 的交互逻辑
    /// </summary>
    public partial class translatorUI : UserControl
    {
        public translatorUI()
        {
            InitializeComponent();
            // The theme is applied after InitializeComponent, once the control's Resources
            // dictionary has been loaded from XAML.
            lib.ThemeManager.ApplyTheme(Resources);
        }

        private async void TranslateBegin(object sender, RoutedEventArgs e)
        {
                string language = LangComboBox.Text;
                string originalText = InputText.Text;

                // Whitespace-only text passes this check, because only null or empty strings are
                // rejected.
                if (!String.IsNullOrEmpty(language) && !String.IsNullOrEmpty(originalText))
                {
                    string prompt;
                    // IsChecked is a nullable bool, so an unchecked toggle and an indeterminate
                    // one both take the plain-translation branch.
                    if (ComparisonModeToggle.IsChecked == true)
                    {
                        // This prompt asks for each source line followed by its translation,
                        // paragraph by paragraph, and includes a worked example.
                        prompt = "你是一台翻译器。你擅长把各类语言翻译成地道的" + language + "。你需要以上下对照模式输出翻译结果，输入文段为复数段落时，逐段输出结果。参考示例：\n[输入]\n生命短暂\n自由永恒\n[输出]\n生命短暂\nLife is short\n自由永恒\nFreedom is eternal\n\n现在请翻译以下文本：\n" + originalText;
                    }
                    else
                    {
                        prompt = "你是一台翻译器。你擅长把各类语言翻译成地道的" + language + "。你只输出翻译后的文本结果。参考示例：\n输入：\n生命短暂\n输出：Life is short\n现在请翻译以下文本：\n输入:" + originalText + "\n输出:";
                    }
                    // The instructions and the source text are sent together as the prompt
                    // argument. The two trailing nulls pass no further input.
                    var result = await Globals.ThisAddIn.GenerateModelSeletor(prompt,null, null);
                    // A null or empty reply leaves the previous output in place and shows a
                    // message instead.
                    if (!string.IsNullOrEmpty(result))
                    {
                        OutputText.Text = result;
                    }
                    else
                    {
                        MessageBox.Show(WordOllama.Properties.Resources.未能返回结果请检查);
                    }
                }
                else
                {
                    MessageBox.Show(WordOllama.Properties.Resources.请确认已经输入文本以及已选择翻译语言);
                }
        }
    }
}
