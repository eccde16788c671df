/*
 * Lets the user pick an image, write a prompt and send both to a model, and also edits the
 * image-task model settings kept in SharedSettings. The chosen path is held in _selectedImagePath.
 * Processing reads that file as Base64 and passes it with the prompt to
 * Globals.ThisAddIn.GenerateModelSeletor under the "IMG" tag, then shows the reply in txtResult.
 * Picking an item in either model list fills the model, endpoint and key fields and clears the
 * other list, but nothing is stored until Save is clicked. LoadModels fills the same fields back
 * from SharedSettings when the window opens.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using WordOllama.Forms;
using WordOllama.Properties;

namespace WordOllama.NewUI
{
    public partial class ChatWithIMG : Window
    {
        /// <summary>
        /// Full path from the file dialog. It stays null until a file is chosen, and
        /// btnProcess_Click refuses to run while it is null or empty.
        /// </summary>
        private string _selectedImagePath;

        public ObservableCollection<NewSetting.OllamaModelInfo> OllamaModels {get; set;}

        public ObservableCollection<NewSetting.ChatGPTModelInfo> OnlineModels {get; set;}

        public ChatWithIMG()
        {
            InitializeComponent();
            // 应用主题到当前窗口
            WordOllama.lib.ThemeManager.ApplyTheme(this.Resources);
            OllamaModels = new ObservableCollection<NewSetting.OllamaModelInfo>();
            OnlineModels = new ObservableCollection<NewSetting.ChatGPTModelInfo>();
            // The window is its own data context, so the XAML binds straight to its public
            // collection properties.
            this.DataContext = this;
            LoadModels();
        }

        private void LoadModels()
        {
            NewSetting newSetting = new NewSetting();
            OllamaModels = newSetting.OllamaModels;
            OnlineModels = newSetting.ChatGPTModels;

            IMGAPIKEY.Password = SharedSettings.IMGAPIKEY;
            IMGEndPoint.Text = SharedSettings.IMGEndPoint;
            IMGModel.Text = SharedSettings.IMGModel;

            // Any stored mode other than exactly "Global", including an empty or null one, opens
            // in select mode and shows the stored model name.
            if (SharedSettings.IMGMode == "Global")
            {
                IMGGlobalModel.IsChecked = true;
                IMGModelNow.Text = Properties.Resources.当前模型全局模式;
            }
            else
            {
                IMGSelectModel.IsChecked = true;
                IMGModelNow.Text = Properties.Resources.当前模型 + SharedSettings.IMGModel;
            }
        }

        private void btnSelectImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Image files (*.png;*.jpeg;*.jpg)|*.png;*.jpeg;*.jpg|All files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, and only an explicit true picks the file.
            // Cancelling or closing the dialog leaves the previous selection as it was.
            if (dialog.ShowDialog() == true)
            {
                _selectedImagePath = dialog.FileName;
                txtImagePath.Text = _selectedImagePath;

                // 显示预览
                try
                {
                    // The path is stored before the preview is tried. An image that fails to
                    // decode therefore still counts as selected and can still be sent.
                    imgPreview.Source = new BitmapImage(new Uri(_selectedImagePath));
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"{Properties.Resources.当前模型}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void btnProcess_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedImagePath))
            {
                MessageBox.Show(Properties.Resources.请先选择图片, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtPrompt.Text))
            {
                MessageBox.Show(Properties.Resources.请输入提示词, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Disabled for the whole await so a second click cannot start another request. The
                // finally block re-enables it on both success and failure.
                btnProcess.IsEnabled = false;

                // 将图片转换为Base64
                string base64Image = ConvertImageToBase64(_selectedImagePath);

                // 发送到后端
                string result = await SendToBackend(base64Image, txtPrompt.Text);

                // 显示结果
                txtResult.Text = result;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.当前模型}{ex.Message}", Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnProcess.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and encodes it, and Base64 grows the size by 4/3: a
        /// 3,000-byte image becomes a 4,000-character string. A missing or locked file throws, and
        /// btnProcess_Click catches and reports it.
        /// </summary>
        private string ConvertImageToBase64(string imagePath)
        {
            byte[] imageBytes = File.ReadAllBytes(imagePath);
            return Convert.ToBase64String(imageBytes);
        }

        /// <summary>
        /// Guards against empty input and turns a null model reply into a localized error text. The
        /// caller therefore always gets a string to show, never null.
        /// </summary>
        private async System.Threading.Tasks.Task<string> SendToBackend(string base64Image, string prompt)
        {
            if (!string.IsNullOrEmpty(base64Image) && !string.IsNullOrEmpty(prompt))
            {
                string reply = await Globals.ThisAddIn.GenerateModelSeletor(prompt, base64Image, "IMG");
                if (reply != null)
                {
                    return reply;
                }
                else
                {
                    return Properties.Resources.错误AI没有返回结果请检查;
                }
            }
            else
            {
                return Properties.Resources.错误请确认图片和提示词不为空;
            }
        }

        private async void OptimizationButton_Click(object sender, RoutedEventArgs e)
        {
            txtPrompt.Text = await lib.Utils.PromptOptimizer(txtPrompt.Text);
        }

        private void Copy_Btn_Click(object sender, RoutedEventArgs e)
        {
            // The whole text is selected first because Copy only copies the current selection.
            txtResult.SelectAll(); // 选中文本框中的所有文本
            txtResult.Copy(); // 复制选中的文本到剪贴板
        }

        /// <summary>
        /// For a local Ollama model, the endpoint is the configured Ollama base with the chat
        /// completions path appended, and the key is the fixed string "ollama". Clearing the online
        /// list fires its SelectionChanged with no selected item, which the type check there
        /// ignores, so the two handlers do not bounce.
        /// </summary>
        private void OllamaModelSeletor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OllamaModelSeletor.SelectedItem is NewSetting.OllamaModelInfo selectedModel)
            {
                IMGModel.Text = selectedModel.Name;
                IMGEndPoint.Text = lib.AppConfig.Instance.OllamaEndPoint + "/v1/chat/completions";
                IMGAPIKEY.Password = "ollama";

                OnlineModelSeletor.SelectedItem = null;

                IMGModelNow.Text = Properties.Resources.当前模型 + selectedModel.Name;
            }
        }

        private void OnlineModelSeletor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unlike the Ollama case, the endpoint and the real key come from the chosen online
            // model entry itself.
            if (OnlineModelSeletor.SelectedItem is NewSetting.ChatGPTModelInfo selectedModel)
            {
                IMGModel.Text = selectedModel.ModelName;
                IMGEndPoint.Text = selectedModel.EndPoint;
                IMGAPIKEY.Password = selectedModel.RealApiKey;

                OllamaModelSeletor.SelectedItem = null;

                IMGModelNow.Text = Properties.Resources.当前模型 + selectedModel.ModelName;
            }
        }

        /// <summary>
        /// Commits the edited fields to SharedSettings. The mode is stored as "Global" or "Select",
        /// and LoadModels tells them apart by checking only for "Global".
        /// </summary>
        private void Save_btn_Click(object sender, RoutedEventArgs e)
        {
            SharedSettings.IMGModel = IMGModel.Text;
            SharedSettings.IMGEndPoint = IMGEndPoint.Text;
            SharedSettings.IMGAPIKEY = IMGAPIKEY.Password;
            SharedSettings.IMGMode = IMGGlobalModel.IsChecked == true ? "Global" : "Select";
            IMGModelNow.Text = IMGGlobalModel.IsChecked == true ? Properties.Resources.当前模型全局模式 : Properties.Resources.当前模型 + IMGModel.Text;
        }
    }
}
