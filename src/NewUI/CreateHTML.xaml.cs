/*
 * Generates single-page HTML apps from a user request and manages a library of saved pages in a
 * folder under local application data. SendPrompt_Click puts a fixed instruction before the
 * request, sends it through Globals.ThisAddIn.GenerateModelSeletor under the "HTML" tag, and puts
 * the fence-stripped reply in htmlCodeTextBox. AddHtml_Click writes that text into the folder and
 * reloads the list. The list box shows _htmlFiles, which LoadHtmlFiles rebuilds from the folder's
 * *.html files; selecting an entry loads its text for editing, and SaveHtml_Click writes it back.
 * Either text can be opened in a WebViewWindow, and the model fields are saved into the HTML
 * entries of SharedSettings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using WordOllama.Forms;
using WordOllama.Properties;
using System.Collections.Generic;
using System.Windows.Media.Animation;

namespace WordOllama.NewUI
{
    public partial class CreateHTML : Window
    {
        /// <summary>
        /// Folder that holds every saved page. It is fixed in the constructor as
        /// LocalApplicationData\WordOllama\HTMLS and used for both listing and writing.
        /// </summary>
        private readonly string _htmlsFolder;
        /// <summary>
        /// Backing collection for the list box. LoadHtmlFiles replaces it wholesale, while
        /// DeleteHtml_Click removes single items so the list updates without a reload.
        /// </summary>
        private ObservableCollection<HtmlFileInfo> _htmlFiles;

        public ObservableCollection<NewSetting.OllamaModelInfo> OllamaModels { get; set; }

        public ObservableCollection<NewSetting.ChatGPTModelInfo> OnlineModels { get; set; }

        public CreateHTML()
        {
            InitializeComponent();
            // 应用主题到当前窗口
            WordOllama.lib.ThemeManager.ApplyTheme(this.Resources);
            OllamaModels = new ObservableCollection<NewSetting.OllamaModelInfo>();
            OnlineModels = new ObservableCollection<NewSetting.ChatGPTModelInfo>();
            this.DataContext = this;
            LoadModels();
            _htmlsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama", "HTMLS");

            // 确保HTMLS文件夹存在
            if (!Directory.Exists(_htmlsFolder))
                Directory.CreateDirectory(_htmlsFolder);

            // The folder is created before this point because LoadHtmlFiles enumerates it. A
            // missing directory would throw there and end in its error message instead of an empty
            // list.
            InitializeControls();
            LoadHtmlFiles();

            BindEvents();
        }

        private void LoadModels()
        {
            NewSetting newSetting = new NewSetting();
            OllamaModels = newSetting.OllamaModels;
            OnlineModels = newSetting.ChatGPTModels;

            HTMLAPIKEY.Password = SharedSettings.HTMLAPIKEY;
            HTMLEndPoint.Text = SharedSettings.HTMLEndPoint;
            HTMLModel.Text = SharedSettings.HTMLModel;

            // As in the image window, any mode other than exactly "Global" opens in select mode
            // with the stored model name.
            if (SharedSettings.HTMLMode == "Global")
            {
                HTMLGlobalModel.IsChecked = true;
                HTMLModelNow.Text = Properties.Resources.当前模型全局模式;
            }
            else
            {
                HTMLSelectModel.IsChecked = true;
                HTMLModelNow.Text = Properties.Resources.当前模型 + SharedSettings.HTMLModel;
            }
        }

        private void OllamaModelSeletor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ollama entries get the configured Ollama base plus the chat completions path and the
            // fixed key "ollama". Clearing the other list fires its handler with no selection,
            // which its type check skips.
            if (OllamaModelSeletor.SelectedItem is NewSetting.OllamaModelInfo selectedModel)
            {
                HTMLModel.Text = selectedModel.Name; // 更新文本框
                HTMLEndPoint.Text = lib.AppConfig.Instance.OllamaEndPoint + "/v1/chat/completions";
                HTMLAPIKEY.Password = "ollama";

                OnlineModelSeletor.SelectedItem = null;

                HTMLModelNow.Text = Properties.Resources.当前模型 + selectedModel.Name;
            }
        }

        private void OnlineModelSeletor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Online entries bring their own endpoint and real key. Clearing the Ollama list keeps
            // only one source selected at a time.
            if (OnlineModelSeletor.SelectedItem is NewSetting.ChatGPTModelInfo selectedModel)
            {
                HTMLModel.Text = selectedModel.ModelName; // 更新文本框
                HTMLEndPoint.Text = selectedModel.EndPoint;
                HTMLAPIKEY.Password = selectedModel.RealApiKey;

                OllamaModelSeletor.SelectedItem = null;

                HTMLModelNow.Text = Properties.Resources.当前模型 + selectedModel.ModelName;
            }
        }

        private void Model_Save_btn_Click(object sender, RoutedEventArgs e)
        {
            // These are the HTML entries of SharedSettings, separate from the image window's IMG
            // entries, so each task keeps its own model choice.
            SharedSettings.HTMLModel = HTMLModel.Text;
            SharedSettings.HTMLEndPoint = HTMLEndPoint.Text;
            SharedSettings.HTMLAPIKEY = HTMLAPIKEY.Password;
            SharedSettings.HTMLMode = HTMLGlobalModel.IsChecked == true ? "Global" : "Select";
            HTMLModelNow.Text = HTMLGlobalModel.IsChecked == true ? Properties.Resources.当前模型全局模式 : Properties.Resources.当前模型 + HTMLModel.Text;
        }

        private void InitializeControls()
        {
        }

        private void BindEvents()
        {
            htmlFileListBox.SelectionChanged += HtmlFileListBox_SelectionChanged;
        }

        /// <summary>
        /// Rebuilds the list from disk each time, turning every *.html file into an entry named by
        /// its file name without extension. If listing fails, ItemsSource is never reassigned, so
        /// the old list stays and the exception message is shown.
        /// </summary>
        private void LoadHtmlFiles()
        {
            try
            {
                // 获取HTMLS文件夹下所有HTML文件
                string[] htmlFiles = Directory.GetFiles(_htmlsFolder, "*.html");
                _htmlFiles = new ObservableCollection<HtmlFileInfo>();

                foreach (string file in htmlFiles)
                {
                    _htmlFiles.Add(new HtmlFileInfo
                    {
                        Name = Path.GetFileNameWithoutExtension(file),
                        Path = file
                    });
                }

                htmlFileListBox.ItemsSource = _htmlFiles;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.当前模型}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void HtmlFileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The full file text is read on each selection. When the selected entry is deleted and
            // the selection becomes null, the type check skips the read.
            if (htmlFileListBox.SelectedItem is HtmlFileInfo fileInfo)
            {
                try
                {
                    selectedHtmlContentTextBox.Text = File.ReadAllText(fileInfo.Path);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"{Properties.Resources.读取HTML文件失败}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void SendPrompt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 禁用按钮并显示加载动画
                Begin_Btn.Dispatcher.Invoke(() =>
                {
                    Begin_Btn.IsEnabled = false;
                    Begin_Btn.Content = Properties.Resources.Common_Creating;
                    thisProgressBar.Show();
                });

                // 原始提示词
                string prompt = Properties.Resources.你是一名全栈专家擅长为用户生成所需的HTML5应用你生成的应用应该有专业的HTML5CSS和JavaScript你需要全部输出成完整的HTML不要把CSS和JS分开文件输出页面应该是自适应的你输出的应该以Html代码为格式除了注释外不要生成任何说明文字以下为用户需求 + promptTextBox.Text;

                // The fixed instruction from resources comes first, with the user's text appended
                // to it. This check looks only at the user's text, so an empty request is refused
                // even though the combined prompt is not empty.
                if (string.IsNullOrWhiteSpace(promptTextBox.Text))
                {
                    MessageBox.Show(Properties.Resources.请输入提示词, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string reply = await Globals.ThisAddIn.GenerateModelSeletor(prompt, null, "HTML");

                if (!string.IsNullOrWhiteSpace(reply))
                {
                    // Removes markdown fences: "```html" first, then any remaining "```". A reply
                    // of "```html\n<p>x</p>\n```" becomes "\n<p>x</p>\n".
                    reply = reply.Replace("```html", "").Replace("```", "");
                    htmlCodeTextBox.Text = reply;
                }
                else
                {
                    // An empty or whitespace-only reply is handled like no reply and replaced by
                    // the localized error text.
                    htmlCodeTextBox.Text = Properties.Resources.Error_NoAIResponse;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.发送提示词失败}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Begin_Btn.Dispatcher.Invoke(() =>
                {
                    Begin_Btn.IsEnabled = true;
                    Begin_Btn.Content = Properties.Resources.Common_Begin;
                    thisProgressBar.Hide();
                });
            }
        }

        private async void OptimizationButton_Click(object sender, RoutedEventArgs e)
        {
            promptTextBox.Text = await lib.Utils.PromptOptimizer(promptTextBox.Text);
        }

        private void OpenPopup_Click(object sender, RoutedEventArgs e)
        {
            // Opens the naming popup. AddHtml_Click or CancelAddHTML_Click closes it and clears
            // the name box.
            AddHTMLPopup.Dispatcher.Invoke(() =>
            {
                AddHTMLPopup.IsOpen = true;
            });
        }

        private void AddHtml_Click(object sender, RoutedEventArgs e)
        {
            // Saves the generated code, not the library selection, under the typed name plus
            // ".html". A whitespace-only name passes this check.
            if (string.IsNullOrEmpty(HTMLNameTextBox.Text))
            {
                MessageBox.Show(Properties.Resources.请填入有效的文件名, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // 获取文件名和代码内容
                string fileName = HTMLNameTextBox.Text + ".html";
                string filePath = Path.Combine(_htmlsFolder, fileName);
                // File.WriteAllText replaces an existing file of the same name without asking. An
                // empty htmlCodeTextBox still produces an empty file.
                string htmlCode = htmlCodeTextBox.Text;

                // 保存文件
                File.WriteAllText(filePath, htmlCode);

                // 重新加载文件列表
                LoadHtmlFiles();

                MessageBox.Show(Properties.Resources.保存成功, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.保存HTML文件失败}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs whether or not the save worked, so a failed save also closes the popup and
                // discards the typed name.
                AddHTMLPopup.Dispatcher.Invoke(() =>
                {
                    AddHTMLPopup.IsOpen = false;
                    HTMLNameTextBox.Clear();
                });
            }
        }

        private void DeleteHtml_Click(object sender, RoutedEventArgs e)
        {
            if (htmlFileListBox.SelectedItem is HtmlFileInfo selectedFile)
            {
                MessageBoxResult result = MessageBox.Show($"{Properties.Resources.确定删除}{selectedFile.Name}", Properties.Resources.确认删除, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The file is deleted before the entry is removed. If the delete fails,
                        // the list entry stays, and a successful removal updates the list box
                        // through the ObservableCollection.
                        File.Delete(selectedFile.Path);
                        _htmlFiles.Remove(selectedFile);
                        selectedHtmlContentTextBox.Text = string.Empty;
                        MessageBox.Show(Properties.Resources.文件删除成功, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"{Properties.Resources.删除文件失败}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.请选择要删除的文件, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SaveHtml_Click(object sender, RoutedEventArgs e)
        {
            // Writes the library editor text back to the selected entry's own path, not to the
            // generated code.
            if (htmlFileListBox.SelectedItem is HtmlFileInfo selectedFile)
            {
                string filePath = selectedFile.Path;
                string htmlContent = selectedHtmlContentTextBox.Text;

                // 检查文件是否已存在
                if (File.Exists(filePath))
                {
                    // The path comes from the folder listing, so the file normally exists and this
                    // question is asked on every save. If the file was removed outside the window,
                    // it is recreated without asking. Answering No returns without writing.
                    MessageBoxResult overwriteResult = MessageBox.Show($"{selectedFile.Name}{Properties.Resources.已存在是否覆盖保存}", Properties.Resources.确认覆盖, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (overwriteResult == MessageBoxResult.No)
                        return;
                }

                try
                {
                    // 保存文件
                    File.WriteAllText(filePath, htmlContent);
                    MessageBox.Show(Properties.Resources.保存成功, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"{Properties.Resources.保存文件失败}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.请选择要保存的文件, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void CancelAddHTML_Click(object sender, RoutedEventArgs e)
        {
            // 关闭Popup窗口
            AddHTMLPopup.IsOpen = false;
            HTMLNameTextBox.Clear();
        }

        /// <summary>
        /// A button whose Tag is "NewAPP" runs the freshly generated code. Any other button runs
        /// the text of the selected library file. Whitespace-only content is refused before any
        /// WebViewWindow is created.
        /// </summary>
        private void RunHtml_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 根据按钮的Tag属性确定使用哪个TextBox的内容
                string htmlContent = (sender as Button)?.Tag.ToString() == "NewAPP" ? htmlCodeTextBox.Text : selectedHtmlContentTextBox.Text;

                if (string.IsNullOrWhiteSpace(htmlContent))
                {
                    MessageBox.Show(Properties.Resources.没有可运行的HTML内容, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 创建WebView窗口
                WebViewWindow webViewWindow = new WebViewWindow();

                // 使用UpdateWebView方法更新WebView
                webViewWindow.UpdateWebView(htmlContent);

                // 显示新窗口
                webViewWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.运行HTML失败}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelAddModel_Click(object sender, RoutedEventArgs e)
        {
        }
    }

    // HTML文件信息类
    public class HtmlFileInfo
    {
        /// <summary>
        /// File name without the .html extension, shown in the list and in the delete and overwrite
        /// prompts.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Full path used for reading, writing and deleting the file.
        /// </summary>
        public string Path { get; set; }
    }
}
