/*
 * Settings window code-behind that copies stored settings into its controls and writes them back
 * on Save. It talks to the local Ollama HTTP API to list, pull and delete models, and keeps online
 * model entries in models.json under LocalApplicationData\WordOllama. It also sets or clears
 * user-level Ollama environment variables, moves model files between folders, imports and deletes
 * skill folders, and edits the MCP server list in mcp-servers.json. ChatGPTModelsJson holds the
 * online entries as read from the file, and ChatGPTModels is a display copy rebuilt from it in the
 * same order, so a grid row's index is also its JSON index. The constructor fills the skill and
 * MCP lists before LoadSettings and sets DataContext last.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using WordOllama.Forms;
using WordOllama.lib;
using WordOllama.Properties;
using ToolTip = System.Windows.Controls.ToolTip;

namespace WordOllama.NewUI
{
    /// <summary>
    /// newsetting.xaml 的交互逻辑
    /// </summary>
    public partial class NewSetting : Window
    {
        /// <summary>
        /// One client is created per window and reused for every Ollama request (tags, pull and
        /// delete).
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// When true, the online model grid shows real keys. It starts false, so the first build of
        /// the grid is masked. ToggleButton_Click flips it and ResetChatGPTModelsDataFrame reads
        /// it.
        /// </summary>
        public bool KeyVisable = false;

        /// <summary>
        /// Bound to the Ollama model grid. LoadOllamaLocalModels refills it with Clear and Add, so
        /// the bound view updates in place.
        /// </summary>
        public ObservableCollection<OllamaModelInfo> OllamaModels { get; set; }
        /// <summary>
        /// Display copy of ChatGPTModelsJson, rebuilt entry by entry in file order. Delete and load
        /// look up the JSON entry by the row's index, so both lists must keep the same order and
        /// count.
        /// </summary>
        public ObservableCollection<ChatGPTModelInfo> ChatGPTModels { get; set; }
        /// <summary>
        /// Parsed contents of models.json and the source the file is written back from. If the read
        /// fails it keeps its previous value, which is null on the first load.
        /// </summary>
        public JArray ChatGPTModelsJson;
        /// <summary>
        /// Read once when the window is created. OllamaNetMode_Click uses it to decide whether to
        /// set or clear the variable, and updates it only when the environment call reports
        /// success.
        /// </summary>
        private bool OllamaNetModeNow = SharedSettings.OllamaNetMode;

        /// <summary>
        /// Keys must match the provider combo box item text exactly. An item with no key clears the
        /// endpoint box. The value for the Azure key is a template with a placeholder host that the
        /// user has to edit.
        /// </summary>
        private Dictionary<string, string> serviceProviderEndpoints = new Dictionary<string, string>
        {
            {"DeepSeek", "https://api.deepseek.com/chat/completions"},
            {"通义千问", "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions"},
            {"豆包", "https://ark.cn-beijing.volces.com/api/v3/chat/completions"},
            {"智谱GLM", "https://open.bigmodel.cn/api/paas/v4/chat/completions"},
            {"Kimi", "https://api.moonshot.cn/v1/chat/completions"},
            {"Siliconflow", "https://api.siliconflow.cn/v1/chat/completions"},
            {"Azure OpenAI", "https://<your-azure-openai-endpoint>.openai.azure.com/"},
            {"OpenAI", "https://api.openai.com/v1/chat/completions"}
        };

        /// <summary>
        /// Order matters: the controls must exist before the collections are filled and bound, and
        /// the skill and MCP paths are set before LoadSettings runs.
        /// </summary>
        public NewSetting()
        {
            InitializeComponent();
            _httpClient = new HttpClient();
            OllamaModels = new ObservableCollection<OllamaModelInfo>();
            ChatGPTModels = new ObservableCollection<ChatGPTModelInfo>();
            InitSkillAndMcp();
            this.LoadSettings();
            // Exposes the public collections, such as OllamaModels and ChatGPTModels, to the XAML
            // bindings.
            this.DataContext = this;

        }
        /// <summary>
        /// One row per model from Ollama's /api/tags. Every field is already formatted text for
        /// display.
        /// </summary>
        public class OllamaModelInfo
        {
            public string Name { get; set; }
            public string SizeGB { get; set; }
            public string ParameterSize { get; set; }
            public string ModifiedAt { get; set; }
        }

        /// <summary>
        /// Row of the online model grid. ApiKey holds what is shown, either the real key or the
        /// mask. RealApiKey is filled only when the grid is masked. EnsureFileExists also
        /// serializes an empty list of this type.
        /// </summary>
        public class ChatGPTModelInfo
        {
            public string EndPoint { get; set; }
            public string ModelName { get; set; }
            public string ApiKey { get; set; }
            public string RealApiKey{ get; set; }

        }
        /// <summary>
        /// Copies saved settings from SharedSettings and AppConfig into the controls and starts the
        /// model loads. It writes nothing back; only the save handlers persist changes.
        /// </summary>
        private void LoadSettings()
        {
            UpdateLogTextBlock.Text = Forms.SharedSettings.UpdateLog;
            // Apply theme first
            LoadOllamaPathEnvironmentVariable();
            ThemeManager.ApplyTheme(this.Resources);

            // The toggle is checked only for "Light"; any other stored theme leaves it unchecked.
            ThemeToggleBtn.IsChecked = Forms.SharedSettings.themeType == "Light";
            // Ollama Config
            LoadOllamaLocalModels();
            OllamaModelDetails.ItemsSource = OllamaModels;
            this.OllamaEndPoint.Text = Forms.SharedSettings.OllamaEndPoint;
            this.OllamaMaxToken.Text = Forms.SharedSettings.OllamaMaxToken.ToString();
            this.OllamaTemperatureSettingSlider.Value = Forms.SharedSettings.OllamaTemperature;
            // This is the value selected at the moment of the call, which may be before the model
            // list has arrived.
            this.OllamaModelSeletor.SelectedValue = Forms.SharedSettings.OllamaModel;
            // ChatGPT Config
            WordOllama.NewUI.NewSetting.EnsureFileExists();
            LoadChatGPTModels();
            // The masked build matches the initial KeyVisable value of false.
            SetChatGPTModelsInvisable();
            ChatGPTModelDetails.ItemsSource = ChatGPTModels;

            this.ChatGPTEndPoint.Text = Forms.SharedSettings.ChatGPTEndPoint;
            this.ChatGPTMaxToken.Text = Forms.SharedSettings.ChatGPTMaxToken.ToString();
            this.ChatGPTTemperatureSettingSlider.Value = Forms.SharedSettings.ChatGPTTemperature;
            this.ChatGPTAPIKey.Password = Forms.SharedSettings.ChatGPTKey;
            this.ChatGPTModel.Text = Forms.SharedSettings.ChatGPTModel;
            this.OnlineContextWindow.Text = Forms.SharedSettings.OnlineContextWindow.ToString();

            // A stored value of 0 means unlimited: the box is disabled but shows 20, the same
            // fallback Save_btn_Click uses. For example, a stored 0 gives a checked box, a
            // disabled field and the text "20".
            int iterations = Forms.SharedSettings.AgentMaxIterations;
            if (iterations == 0)
            {
                AgentUnlimitedCheck.IsChecked = true;
                AgentMaxIterationsBox.IsEnabled = false;
                AgentMaxIterationsBox.Text = "20";
            }
            else
            {
                AgentUnlimitedCheck.IsChecked = false;
                AgentMaxIterationsBox.IsEnabled = true;
                AgentMaxIterationsBox.Text = iterations.ToString();
            }

            // Any AIMode other than these two values leaves both radio buttons as set in XAML.
            if (Forms.SharedSettings.AIMode == "Ollama")
            {
                OllamaMode.IsChecked = true;
            } else if (Forms.SharedSettings.AIMode == "ChatGPT")
            {
                ChatGPTMode.IsChecked = true;
            }

            // Index 0 is the default entry and catches any unknown value. Save_btn_Click applies
            // the reverse mapping.
            LangMode.SelectedIndex = Forms.SharedSettings.LanguageMode switch
            {
                "Chinese" => 1,
                "English" => 2,
                "Auto" => 3,
                _ => 0
            };
            if (OllamaNetModeNow)
            {
                OllamaNetMode.IsChecked = true;
            } else
            {
                OllamaNetMode.IsChecked = false;
            }

            // Linter
            LinterEnabledToggle.IsChecked = Forms.SharedSettings.LinterEnabled;
            // Null AppConfig values become empty text so the boxes never bind to null.
            LinterModelBox.Text = WordOllama.lib.AppConfig.Instance.LinterModel ?? "";
            LinterEndPointBox.Text = WordOllama.lib.AppConfig.Instance.LinterEndPoint ?? "";
            LinterDebounceBox.Text = WordOllama.lib.AppConfig.Instance.LinterDebounceSeconds.ToString();

            // Suppress agent notifications
            SuppressAgentNotifToggle.IsChecked = Forms.SharedSettings.SuppressAgentNotifications;

            // Reasoning Config
            ThinkingEnabledToggle.IsChecked = Forms.SharedSettings.ThinkingEnabled;
            // The saved effort is matched against each item's text. If nothing matches, index 2 is
            // used, which the inline note calls "high"; that depends on the item order in XAML.
            string savedEffort = Forms.SharedSettings.ReasoningEffort;
            int effortIndex = ReasoningEffortSelector.Items.Cast<ComboBoxItem>().ToList()
                .FindIndex(item => (item.Content?.ToString() ?? "") == savedEffort);
            ReasoningEffortSelector.SelectedIndex = effortIndex >= 0 ? effortIndex : 2; // default "high"

        }

        /// <summary>
        /// Sends GET to {endpoint}/api/tags and rebuilds OllamaModels from the "models" array.
        /// Errors are shown only when userClick is true, which is the refresh button's case; the
        /// startup and post-download calls stay silent. Because the method is async void, every
        /// failure must be caught here.
        /// </summary>
        private async void LoadOllamaLocalModels(bool userClick = false)
        {
            try
            {
                // The endpoint comes from AppConfig.Instance, not from the endpoint text box, so
                // unsaved edits in the box do not change this query.
                string apiUrl = WordOllama.lib.AppConfig.Instance.OllamaEndPoint + "/api/tags";
                HttpResponseMessage response = await _httpClient.GetAsync(apiUrl);

                if (response.IsSuccessStatusCode)
                {
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(jsonResponse);

                    JToken models;
                    if (json.TryGetValue("models", out models))
                    {
                        // The list is cleared only after a successful reply that has "models". On
                        // any failure the rows already shown stay in place.
                        OllamaModels.Clear();
                        foreach (var model in models)
                        {
                            string name = model["name"]?.ToString();
                            // A missing size counts as 0 bytes and displays as "0.00".
                            long sizeBytes = model["size"]?.ToObject<long>() ?? 0;
                            string parameterSize = model["details"]?["parameter_size"]?.ToString();
                            string modifiedAtUtc = model["modified_at"]?.ToString();
                            // 将字节转换为 GB（考虑到浮点数精度问题，这里使用1.073741824E9，即1 GB的字节数）
                            double sizeGB = sizeBytes / 1073741824.0;
                            // 解析 UTC 时间并转换为本地时间
                            DateTime modifiedAtUtcParsed = DateTime.Parse(modifiedAtUtc);
                            // "HH" gives a 24-hour clock. A missing modified_at passes null to
                            // DateTime.Parse, which throws; the outer catch then ends the loop
                            // with only the earlier models added.
                            string modifiedAtLocal = modifiedAtUtcParsed.ToString("yyyy-MM-dd HH:mm:ss");

                            // Worked example: a size of 4294967296 bytes divided by 1073741824 is
                            // 4.0, shown as "4.00".
                            OllamaModels.Add(new OllamaModelInfo
                            {
                                Name = name,
                                SizeGB = sizeGB.ToString("F2"), // 保留两位小数
                                ParameterSize = parameterSize,
                                ModifiedAt = modifiedAtLocal
                            });
                        }
                    }
                    else
                    {
                        // Reached when the server replies OK but the JSON has no "models"
                        // property.
                        if (userClick)
                            MessageBox.Show(Properties.Resources.无法从响应中提取模型信息);
                    }
                }
                else
                {
                    if (userClick)
                        MessageBox.Show(Properties.Resources.查询模型错误 + $"{response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                if (userClick)
                    MessageBox.Show(Properties.Resources.查询模型列表错误 + ex.Message);
            }
        }


        /// <summary>
        /// Flips between Dark and Light; any other stored value becomes "Dark". ApplyTheme then
        /// restyles this window's resources.
        /// </summary>
        private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            if (Forms.SharedSettings.themeType == "Dark")
            {
                Forms.SharedSettings.themeType = "Light";
            }
            else
            {
                Forms.SharedSettings.themeType = "Dark";
            }
            ThemeManager.ApplyTheme(this.Resources);
        }

        /// <summary>
        /// Resets and shows the progress widgets, then disables the button for the whole pull. The
        /// finally block turns it back on whether the pull succeeds, fails or throws.
        /// </summary>
        private async void ModelDownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            txtStatus.Text = "";
            progressBar.Value = 0;
            progressBar.Visibility = Visibility.Visible;
            txtStatus.Visibility = Visibility.Visible;
            lblProgress.Text = "";
            ModelDownloadBtn.IsEnabled = false; // 确保下载大模型的时候不要重复点击
            var modelName = ModelNameInput.Text;
            try
            {
                // An empty name shows a prompt and sends no request.
                if (!string.IsNullOrEmpty(modelName))
                {
                    await DownloadModel(modelName);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.请先填写模型名字);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.错误 + ex);
            }
            finally
            {
                ModelDownloadBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sends POST to /api/pull and reads the streamed reply one JSON line at a time. Each line
        /// is shown through UpdateUI and then checked for an "error" field. ResponseHeadersRead
        /// returns once the headers arrive, so progress lines are handled while the body is still
        /// streaming instead of after it is fully buffered.
        /// </summary>
        private async Task DownloadModel(string modelName)
        {
            try
            {
                var apiUrl = WordOllama.lib.AppConfig.Instance.OllamaEndPoint + "/api/pull";
                var content = new StringContent("{ \"name\": \"" + modelName + "\" }", Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl) { Content = content };
                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws here. The catch below reports it, and no
                    // progress line is read.
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var reader = new StreamReader(stream))
                    {
                        string line;
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            // The await makes each progress line reach the UI before the next line
                            // is read, so the updates appear in order.
                            await this.Dispatcher.InvokeAsync(() => UpdateUI(line));
                            // The server reports a failed pull as an error line under a success status.
                            var pullError = JObject.Parse(line)["error"];
                            if (pullError != null) throw new Exception(pullError.ToString());
                        }
                        // Reached when the stream ends without an error line.
                        MessageBox.Show(modelName + Properties.Resources.下载完成, Properties.Resources.下载成功, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches a line that is not valid JSON, since JObject.Parse throws on
                // it, and the pull is then reported as failed.
                MessageBox.Show(modelName + Properties.Resources.下载错误 + ex.Message, Properties.Resources.下载错误, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success and after failure: it hides the progress widgets and silently
                // reloads the model list, so a newly pulled model appears in the grid.
                await this.Dispatcher.InvokeAsync(() => {
                    progressBar.Visibility = Visibility.Collapsed;
                    txtStatus.Visibility = Visibility.Collapsed;
                    LoadOllamaLocalModels();
                });
            }
        }

        /// <summary>
        /// Maps one pull progress line onto the status text, the progress bar and the MB label.
        /// Parse errors are written into txtStatus and not rethrown; DownloadModel parses the same
        /// line again and handles the failure there.
        /// </summary>
        private void UpdateUI(string jsonLine)
        {
            try
            {
                JObject json = JObject.Parse(jsonLine);
                var status = json["status"]?.ToString();
                long total = json["total"]?.ToObject<long>() ?? 0;
                long completed = json["completed"]?.ToObject<long>() ?? 0;

                // Convert bytes to MB
                double totalMB = total / (1024.0 * 1024.0);
                // Worked example: a total of 2147483648 bytes and completed of 1073741824 bytes
                // give a bar maximum of 2048 and value of 1024, with the label "1024.00 MB /
                // 2048.00 MB".
                double completedMB = completed / (1024.0 * 1024.0);

                txtStatus.Text = Properties.Resources.状态 + status;

                // "success" is the status of the final line; it fills the bar to its current
                // maximum.
                if (status != "success")
                {
                    // Lines with no byte counts (total of 0) reset the bar and label instead of
                    // dividing into an empty range.
                    if (total > 0)
                    {
                        progressBar.Maximum = totalMB;
                        progressBar.Value = completedMB;
                        lblProgress.Text = $"{completedMB:F2} MB / {totalMB:F2} MB";
                    }
                    else
                    {
                        progressBar.Value = 0;
                        lblProgress.Text = "";
                    }
                }
                else
                {
                    progressBar.Value = progressBar.Maximum;
                    lblProgress.Text = "";
                    txtStatus.Text = Properties.Resources.下载完成;
                }

            }
            catch (Exception ex)
            {
                txtStatus.Text = Properties.Resources.错误 + ex.Message;
            }
        }
        #region Ollama
        /// <summary>
        /// Passes true so that, unlike the startup load, errors are shown to the user.
        /// </summary>
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadOllamaLocalModels(true);
        }

        /// <summary>
        /// Asks for confirmation, then sends the model name in the body of an HTTP DELETE to
        /// /api/delete. On success the row is removed locally and the list is not reloaded from the
        /// server.
        /// </summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = OllamaModelDetails.SelectedItem;
            // This pattern check also covers the case where no row is selected, because
            // SelectedItem is then null.
            if (selectedItem is OllamaModelInfo selectedModel)
            {
                MessageBoxResult result = MessageBox.Show(Properties.Resources.要删除 + " " + selectedModel.Name + " ？", Properties.Resources.确认删除, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        var apiUrl = WordOllama.lib.AppConfig.Instance.OllamaEndPoint + "/api/delete";
                        var content = new StringContent("{ \"name\": \"" + selectedModel.Name + "\" }", Encoding.UTF8, "application/json");

                        var request = new HttpRequestMessage(HttpMethod.Delete, apiUrl) { Content = content };
                        var response = await _httpClient.SendAsync(request);

                        if (response.IsSuccessStatusCode)
                        {
                            MessageBox.Show(Properties.Resources.模型成功删除, Properties.Resources.成功, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            OllamaModels.Remove(selectedModel);
                        }
                        else
                        {
                            MessageBox.Show(Properties.Resources.模型删除失败, Properties.Resources.失败, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(Properties.Resources.删除时遇到错误 + " " + ex.Message, Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.请先选择要删除的模型);
            }
        }
        #endregion

        #region ChatGPT
        /// <summary>
        /// Creates models.json as an empty array only when the file is absent; an existing file is
        /// never rewritten here. The WordOllama folder is not created by this method, so if it is
        /// missing the write throws and the error is shown.
        /// </summary>
        public static void EnsureFileExists()
        {
            string directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama");
            string filePath = Path.Combine(directoryPath, "models.json");
            try
            {
                if (!File.Exists(filePath))
                {
                    // Serializing the empty list gives "[]", which JArray.Parse in
                    // LoadChatGPTModels accepts.
                    var json = JsonConvert.SerializeObject(new List<ChatGPTModelInfo>(), Formatting.Indented);
                    File.WriteAllText(filePath, json);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.创建ChatGPT模型文件错误}{ex}");
            }
        }

        /// <summary>
        /// Reads the whole file into ChatGPTModelsJson. On a read or parse failure the field is
        /// left unchanged, and both grid builders skip their work when it is null.
        /// </summary>
        private void LoadChatGPTModels()
        {
            string directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama");
            string filePath = Path.Combine(directoryPath, "models.json");
            try
            {
                // Read JSON file
                string jsonContent = File.ReadAllText(filePath);
                ChatGPTModelsJson = JArray.Parse(jsonContent);

            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.读取ChatGPT列表错误 + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the grid with the real key in ApiKey and RealApiKey left null. It clears and
        /// refills, so it can be called after every change to the JSON.
        /// </summary>
        private void SetChatGPTModelsVisable()
        {
            try
            {
                if (ChatGPTModelsJson != null)
                {
                    ChatGPTModels.Clear();
                    foreach (var model in ChatGPTModelsJson)
                    {
                        // Properties missing from an entry become null cells rather than errors.
                        string modelName = model["ModelName"]?.ToString();
                        string endPoint = model["EndPoint"]?.ToString();
                        string apiKey = model["ApiKey"]?.ToString();
                        ChatGPTModels.Add(new ChatGPTModelInfo
                        {
                            ModelName = modelName,
                            EndPoint = endPoint,
                            ApiKey = apiKey
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.加载ChatGPT模型时出错 + " " + ex.Message, Properties.Resources.错误);
            }
        }

        /// <summary>
        /// Opens AppConfig.ConfigDir in Explorer. If the folder does not exist it is created first
        /// and the user is told so.
        /// </summary>
        private void OpenConfigFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder AppConfig keeps config.json in.
                string folderPath = AppConfig.ConfigDir;
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    MessageBox.Show(Properties.Resources.设置文件目录不存在已为您创建, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = folderPath,
                    UseShellExecute = true
                });

            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.打开设置文件目录时出错 + " " + ex.Message, Properties.Resources.错误, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same rebuild as SetChatGPTModelsVisable, but ApiKey shows a fixed run of asterisks
        /// whatever the key's length, and the real key is kept in RealApiKey.
        /// </summary>
        private void SetChatGPTModelsInvisable()
        {
            try
            {
                if (ChatGPTModelsJson != null)
                {
                    ChatGPTModels.Clear();
                    foreach (var model in ChatGPTModelsJson)
                    {
                        string modelName = model["ModelName"]?.ToString();
                        string endPoint = model["EndPoint"]?.ToString();
                        string apiKey = model["ApiKey"]?.ToString();
                        ChatGPTModels.Add(new ChatGPTModelInfo
                        {
                            ModelName = modelName,
                            EndPoint = endPoint,
                            ApiKey = "**********",
                            RealApiKey = apiKey,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.加载ChatGPT模型时出错 + " " + ex.Message, Properties.Resources.错误);
            }
        }

        /// <summary>
        /// Only opens the popup. The endpoint box is filled by
        /// ServiceProviderComboBox_SelectionChanged or typed in by the user.
        /// </summary>
        private void AddModelButton_Click(object sender, RoutedEventArgs e)
        {
            AddModelPopup.IsOpen = true;
        }

        /// <summary>
        /// Rebuilds the grid in the current masking mode after ChatGPTModelsJson changes, so an add
        /// or delete does not reveal or hide keys.
        /// </summary>
        private void ResetChatGPTModelsDataFrame()
        {
            if (!KeyVisable)
            {
                SetChatGPTModelsInvisable();
            } else
            {
                SetChatGPTModelsVisable();
            }
        }

        /// <summary>
        /// The grid is rebuilt before the flag is flipped; the rebuild uses the new mode directly.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (KeyVisable)
            {
                SetChatGPTModelsInvisable();
                KeyVisable = false;
            } else
            {
                SetChatGPTModelsVisable();
                KeyVisable = true;
            }
        }

        /// <summary>
        /// Clears the inputs and closes the popup without touching the file. Setting index 0 raises
        /// SelectionChanged only if another item was selected, and that handler then rewrites the
        /// endpoint box.
        /// </summary>
        private void CancelAddModel_Click(object sender, RoutedEventArgs e)
        {
            ModelNameTextBox.Text = string.Empty;
            EndPointTextBox.Text = string.Empty;
            ApiKeyPasswordBox.Password = string.Empty;
            ServiceProviderComboBox.SelectedIndex = 0;

            AddModelPopup.IsOpen = false;
        }

        /// <summary>
        /// Overwrites models.json with the whole current array. Entries removed from
        /// ChatGPTModelsJson are gone from the file after this call.
        /// </summary>
        private void SaveChatGPTModelsToFile()
        {
            string directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama");
            string filePath = Path.Combine(directoryPath, "models.json");

            try
            {
                // 将JArray转换为JSON字符串
                string json = ChatGPTModelsJson.ToString(Newtonsoft.Json.Formatting.Indented);

                // 将JSON字符串写入文件
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.保存模型信息时出错 + ex.Message, Properties.Resources.错误);
            }
        }


        /// <summary>
        /// Appends the popup's values as a new entry with no validation, so empty names or keys are
        /// stored as entered. It then clears the inputs, rebuilds the grid, writes the file and
        /// closes the popup. If ChatGPTModelsJson is null, the Add throws and the catch shows the
        /// error, leaving the popup open.
        /// </summary>
        private void ConfirmAddModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject newModel = new JObject
                {
                    { "ModelName", ModelNameTextBox.Text },
                    { "EndPoint", EndPointTextBox.Text },
                    { "ApiKey", ApiKeyPasswordBox.Password }
                };

                ChatGPTModelsJson.Add(newModel);

                ModelNameTextBox.Text = string.Empty;
                EndPointTextBox.Text = string.Empty;
                ApiKeyPasswordBox.Password = string.Empty;

                ResetChatGPTModelsDataFrame();
                SaveChatGPTModelsToFile();
                // Resetting the provider after the fields are cleared can put the index-0
                // provider's endpoint back into the box for the next add.
                ServiceProviderComboBox.SelectedIndex = 0;
                AddModelPopup.IsOpen = false;

            }
            catch (Exception ex)
            {

                MessageBox.Show($"{Properties.Resources.新增模型错误}{ex}");
            }
        }

        /// <summary>
        /// Fills the endpoint box from the selected provider's text. A provider not in the map
        /// clears the box for manual entry.
        /// </summary>
        private void ServiceProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ServiceProviderComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                string selectedServiceProvider = selectedItem.Content.ToString();
                if (serviceProviderEndpoints.ContainsKey(selectedServiceProvider))
                {
                    EndPointTextBox.Text = serviceProviderEndpoints[selectedServiceProvider];
                }
                else
                {
                    EndPointTextBox.Text = "";
                }
            }
        }

        /// <summary>
        /// Deletes the selected row's JSON entry by position, saves the file, then rebuilds the
        /// grid.
        /// </summary>
        private void DeleteChatGPTModel_Click(object sender, RoutedEventArgs e)
        {
            // 确认删除选中的模型
            ChatGPTModelInfo selectedModel = ChatGPTModelDetails.SelectedItem as ChatGPTModelInfo;
            if (selectedModel != null)
            {
                MessageBoxResult result = MessageBox.Show(Properties.Resources.确定要删除模型 + " '" + selectedModel.ModelName + "' ？", Properties.Resources.确认删除, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // 删除选中的模型
                    ChatGPTModelsJson.RemoveAt(ChatGPTModels.IndexOf(selectedModel));
                    SaveChatGPTModelsToFile();
                    ResetChatGPTModelsDataFrame();
                    MessageBox.Show(Properties.Resources.模型已删除);
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.请先选择一个模型);
            }
        }

        /// <summary>
        /// Copies the chosen entry into the main online model fields. It reads from the JSON rather
        /// than the row, so the real key is used even while the grid is masked. Nothing is stored
        /// until Save_btn_Click runs.
        /// </summary>
        private void LoadThisModel_Click(object sender, RoutedEventArgs e)
        {
            ChatGPTModelInfo selectedModel = ChatGPTModelDetails.SelectedItem as ChatGPTModelInfo;
            if (selectedModel != null)
            {
                // The grid lists the entries in file order, so the row's position finds its entry,
                // also among entries sharing a model name.
                var selectedModelJson = ChatGPTModelsJson.ElementAtOrDefault(ChatGPTModels.IndexOf(selectedModel));

                if (selectedModelJson != null)
                {
                    ChatGPTModel.Text = selectedModelJson["ModelName"].ToString();
                    ChatGPTEndPoint.Text = selectedModelJson["EndPoint"].ToString();
                    ChatGPTAPIKey.Password = selectedModelJson["ApiKey"].ToString();
                }
                else
                {
                    MessageBox.Show(Properties.Resources.未找到匹配的模型信息);
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.请先选择一个模型);
            }
        }

        #endregion

        /// <summary>
        /// Writes every control value into SharedSettings, then persists all of them in one
        /// SaveSettings call. Numeric boxes that fail to parse keep their earlier stored value
        /// instead of failing the save.
        /// </summary>
        private void Save_btn_Click(object sender, RoutedEventArgs e)
        {
            // If neither mode is checked, the stored AIMode is left unchanged.
            if (OllamaMode.IsChecked == true)
            {
                SharedSettings.AIMode = "Ollama";
            } else if (ChatGPTMode.IsChecked == true)
            {
                SharedSettings.AIMode = "ChatGPT";
            }
            // The inverse of the LangMode mapping used on load; "默认" (index 0) loads back as 0.
            SharedSettings.LanguageMode = LangMode.SelectedIndex switch { 1 => "Chinese", 2 => "English", 3 => "Auto", _ => "Default" };
            SharedSettings.OllamaEndPoint = OllamaEndPoint.Text;
            // Empty or non-numeric max tokens leave the earlier value in place.
            if (int.TryParse(OllamaMaxToken.Text, out int ollamaMaxToken)) SharedSettings.OllamaMaxToken = ollamaMaxToken;
            SharedSettings.OllamaTemperature = OllamaTemperatureSettingSlider.Value;
            // With no Ollama model selected, e.g. while Ollama is not running, the earlier model stays.
            SharedSettings.OllamaModel = OllamaModelSeletor.SelectedValue?.ToString() ?? SharedSettings.OllamaModel;

            SharedSettings.ChatGPTEndPoint = ChatGPTEndPoint.Text;
            if (int.TryParse(ChatGPTMaxToken.Text, out int chatGPTMaxToken)) SharedSettings.ChatGPTMaxToken = chatGPTMaxToken;
            SharedSettings.ChatGPTTemperature = ChatGPTTemperatureSettingSlider.Value;
            SharedSettings.ChatGPTKey = ChatGPTAPIKey.Password;
            SharedSettings.ChatGPTModel = ChatGPTModel.Text;
            // Zero or negative values, such as "0" or "-5", are ignored and the old window size
            // stays.
            if (int.TryParse(OnlineContextWindow.Text, out int onlineContextWindow) && onlineContextWindow > 0)
            {
                SharedSettings.OnlineContextWindow = onlineContextWindow;
            }

            // Save reasoning config
            SharedSettings.ThinkingEnabled = ThinkingEnabledToggle.IsChecked == true;
            // With nothing selected, ReasoningEffort stays as it was. An item with null content
            // saves "high".
            var selectedEffort = ReasoningEffortSelector.SelectedItem as ComboBoxItem;
            if (selectedEffort != null)
            {
                SharedSettings.ReasoningEffort = selectedEffort.Content?.ToString() ?? "high";
            }

            // Save agent iteration limit (0 = unlimited)
            if (AgentUnlimitedCheck.IsChecked == true)
            {
                // Worked example: unchecked with "15" saves 15; unchecked with "0" or "abc" falls
                // through to 20.
                SharedSettings.AgentMaxIterations = 0;
            }
            else if (int.TryParse(AgentMaxIterationsBox.Text, out int maxIter) && maxIter > 0)
            {
                SharedSettings.AgentMaxIterations = maxIter;
            }
            else
            {
                SharedSettings.AgentMaxIterations = 20; // safe default
            }


            Globals.ThisAddIn._settingsManager.SaveSettings();

            Globals.Ribbons.Ribbon1.ShowNotification(Properties.Resources.保存成功, 1000);
        }

        /// <summary>
        /// The iteration box is editable only while the unlimited option is unchecked.
        /// </summary>
        private void AgentUnlimitedCheck_Click(object sender, RoutedEventArgs e)
        {
            AgentMaxIterationsBox.IsEnabled = !(AgentUnlimitedCheck.IsChecked == true);
        }

        /// <summary>
        /// Checks the path format, writes the user-level OLLAMA_MODELS variable, and offers to move
        /// the existing models into the new folder. The move source is the previous variable value,
        /// or the user profile's .ollama\models folder when none was set.
        /// </summary>
        private void SetEnvironmentVariableButton_Click(object sender, RoutedEventArgs e)
        {
            string variableName = "OLLAMA_MODELS";
            string variableValue = OllamaModelPath.Text;

            // Read before the write so that the old location is still known as the move source.
            string oldOllamaModels = Environment.GetEnvironmentVariable("OLLAMA_MODELS", EnvironmentVariableTarget.User);

            try
            {
                if (IsValidPath(variableValue))
                {
                    // The write runs on a task that is not awaited, so the following dialog
                    // appears at once. Exceptions thrown inside the task do not reach the catch
                    // below.
                    Task.Factory.StartNew(() =>
                    {
                        Environment.SetEnvironmentVariable(variableName, variableValue, EnvironmentVariableTarget.User);
                    });

                    MessageBoxResult result = MessageBox.Show(Properties.Resources.设置成功需要移动原有模型文件吗, Properties.Resources.移动模型文件, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        if (!string.IsNullOrEmpty(oldOllamaModels))
                        {
                            MoveFilesAndFolders(oldOllamaModels, variableValue);
                        }
                        else
                        {
                            string defaultModelPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models");
                            MoveFilesAndFolders(defaultModelPath, variableValue);
                        }

                    }
                    MessageBox.Show(Properties.Resources.设置成功请重启Ollama);
                } else
                {
                    MessageBox.Show(Properties.Resources.路径格式错误请检查);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.设置遇到错误}{ex}");
            }
            finally {
                // Refreshes the path box from the variable after success, rejection or error.
                LoadOllamaPathEnvironmentVariable();

            }
        }

        /// <summary>
        /// Shows the user-level OLLAMA_MODELS value, or an empty box when the variable is unset or
        /// empty.
        /// </summary>
        private void LoadOllamaPathEnvironmentVariable()
        {
            try
            {
                string envPath = Environment.GetEnvironmentVariable("OLLAMA_MODELS", EnvironmentVariableTarget.User);
                if (!string.IsNullOrEmpty(envPath))
                {
                    OllamaModelPath.Text = envPath;
                }
                else
                {
                    OllamaModelPath.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.读取Ollama环境变量错误}{ex}");
            }
        }

        /// <summary>
        /// Checks only that Path.GetFullPath accepts the string. Null, empty, blank or malformed
        /// paths return false, while a relative path such as "models" passes and is resolved
        /// against the current directory. Whether the folder exists is not checked.
        /// </summary>
        public static bool IsValidPath(string path)
        {
            try
            {
                // 尝试使用Path.GetFullPath检查路径格式
                Path.GetFullPath(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the user-level OLLAMA_MODELS variable. Only when a custom value existed does it
        /// offer to move the models back to the user profile's .ollama\models folder. Otherwise it
        /// reports that the path is already the default.
        /// </summary>
        private void ResetOllamaModelPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string oldOllamaModels = Environment.GetEnvironmentVariable("OLLAMA_MODELS", EnvironmentVariableTarget.User);
                Task.Factory.StartNew(() =>
                {
                    Environment.SetEnvironmentVariable("OLLAMA_MODELS", null, EnvironmentVariableTarget.User);
                });

                if (!string.IsNullOrEmpty(oldOllamaModels))
                {
                    MessageBoxResult result = MessageBox.Show(Properties.Resources.恢复成功需要移动原有模型文件吗, Properties.Resources.移动模型文件, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        string defaultModelPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models");
                        MoveFilesAndFolders(oldOllamaModels, defaultModelPath);
                    }
                    MessageBox.Show(Properties.Resources.已恢复默认路径请重启Ollama);

                }
                else
                {
                    MessageBox.Show(Properties.Resources.路径为默认状态无需恢复);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show($"{Properties.Resources.恢复遇到错误}{ex}");
            }
            finally
            {
                LoadOllamaPathEnvironmentVariable();
            }
        }

        /// <summary>
        /// 移动文件夹和文件的函数
        /// </summary>
        /// <param name="sourcePath">源路径</param>
        /// <param name="destinationPath">目标路径</param>
        private void MoveFilesAndFolders(string sourcePath, string destinationPath)
        {
            try
            {
                // 获取源路径下的所有文件夹和文件
                string[] folders = Directory.GetDirectories(sourcePath);
                string[] files = Directory.GetFiles(sourcePath);

                // 确保目标路径存在
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }
                foreach (string folder in folders)
                {
                    string folderName = Path.GetFileName(folder);
                    string destinationFolder = Path.Combine(destinationPath, folderName);
                    // Directory.Move cannot cross volumes, so a different root switches to copy
                    // then delete. The roots are compared as plain strings, so "C:\" and "c:\" are
                    // treated as different and take the copy path.
                    if (Path.GetPathRoot(folder) == Path.GetPathRoot(destinationFolder))
                    {
                        // Throws if a folder of the same name already exists at the destination;
                        // the catch then reports the error and stops the loop.
                        Directory.Move(folder, destinationFolder);
                    }
                    else
                    {
                        DirectoryCopy(folder, destinationFolder, true);
                        Directory.Delete(folder, true);
                    }
                }
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);
                    string destinationFile = Path.Combine(destinationPath, fileName);
                    if (Path.GetPathRoot(file) == Path.GetPathRoot(destinationFile))
                    {
                        File.Move(file, destinationFile);
                    }
                    else
                    {
                        // Files are copied with overwrite enabled, so a same-named file at the
                        // destination is replaced.
                        File.Copy(file, destinationFile, true);
                        File.Delete(file);
                    }
                }
                MessageBox.Show(Properties.Resources.文件和文件夹已成功移动);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.移动文件和文件夹时出错 + " " + ex.Message);
            } finally
            {
                // Closes a MaterialDesign dialog host after both success and failure, with no
                // parameter and no target.
                MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
            }

        }
        /// <summary>
        /// Recursively copies a directory tree. Files are copied with overwrite off, so a file that
        /// already exists at the destination throws and the copy stops partway through.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(Properties.Resources.源目录不存在或无法找到 + sourceDirName);
            }

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string destFilePath = Path.Combine(destDirName, file.Name);
                file.CopyTo(destFilePath, false);
            }

            if (copySubDirs)
            {
                DirectoryInfo[] dirs = dir.GetDirectories();
                foreach (DirectoryInfo subdir in dirs)
                {
                    string destSubDirPath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, destSubDirPath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Toggles Ollama's network mode by setting OLLAMA_HOST to all interfaces or removing it.
        /// SharedSettings and the local flag change only when the helper returns true.
        /// </summary>
        private void OllamaNetMode_Click(object sender, RoutedEventArgs e)
        {
            if (OllamaNetModeNow)
            {
                bool succeeded = ResetEnvironment("OLLAMA_HOST");
                if (succeeded)
                {
                    SharedSettings.OllamaNetMode = false;
                    OllamaNetModeNow = false;
                }
            }
            else
            {
                bool succeeded = SetEnvironment("OLLAMA_HOST", "0.0.0.0");
                if (succeeded)
                {
                    SharedSettings.OllamaNetMode = true;
                    OllamaNetModeNow = true;
                }
            }


        }

        /// <summary>
        /// 设置一个环境变量，提示设置成功否
        /// </summary>
        /// <param name="env"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool SetEnvironment(string env, string value)
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    System.Environment.SetEnvironmentVariable(env, value, EnvironmentVariableTarget.User);
                });
                MessageBox.Show(string.Format(Properties.Resources.已为0的值修改成1, env, value));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Properties.Resources._0写入错误1, env, ex));
                return false;
            }
        }

        /// <summary>
        /// 重置一个环境变量，提示重置成功否
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        private bool ResetEnvironment(string env)
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    System.Environment.SetEnvironmentVariable(env, null, EnvironmentVariableTarget.User);
                });
                MessageBox.Show(string.Format(Properties.Resources.已恢复0的默认值, env));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Properties.Resources._0重置错误1, env, ex));
                return false;
            }
        }

        /// <summary>
        /// The box's text is passed as is. An empty box deletes OLLAMA_PORT, the same result as the
        /// reset button, because setting a user-level variable to an empty string removes it.
        /// </summary>
        private void SetOllamaPort_Click(object sender, RoutedEventArgs e)
        {
            SetEnvironment("OLLAMA_PORT", OllamaPortText.Text);
        }

        private void ResetOllamaPort_Click(object sender, RoutedEventArgs e)
        {
            ResetEnvironment("OLLAMA_PORT");
        }

        private void SetOllamaAlive_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern for OLLAMA_KEEP_ALIVE; the text is not checked for format.
            SetEnvironment("OLLAMA_KEEP_ALIVE", OllamaAliveText.Text);
        }

        private void ResetOllamaAlive_Click(object sender, RoutedEventArgs e)
        {
            ResetEnvironment("OLLAMA_KEEP_ALIVE");
        }

        private void SetOllamaMaxLoadModel_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern for OLLAMA_MAX_LOADED_MODELS; non-numeric text is stored as typed.
            SetEnvironment("OLLAMA_MAX_LOADED_MODELS", OllamaMaxLoadModelText.Text);
        }

        private void ResetOllamaMaxLoadModel_Click(object sender, RoutedEventArgs e)
        {
            ResetEnvironment("OLLAMA_MAX_LOADED_MODELS");
        }

        #region Skills
        /// <summary>
        /// Set by InitSkillAndMcp to a WordAgentSkills folder under the user's Documents; every
        /// skill handler reads this path.
        /// </summary>
        private string _skillsPath;
        /// <summary>
        /// Path of the MCP server list under LocalApplicationData\WordOllama. The folder is created
        /// on the first save.
        /// </summary>
        private string _mcpConfigPath;
        /// <summary>
        /// One manager for the whole window; LoadSkillsList calls LoadSkills again on every
        /// refresh.
        /// </summary>
        private SkillManager _skillManager = new SkillManager();
        /// <summary>
        /// The grid is bound to this collection, and SaveMcpServers writes exactly what it holds,
        /// so an edit here plus a save is the whole update.
        /// </summary>
        private ObservableCollection<McpServerConfig> _mcpServers = new ObservableCollection<McpServerConfig>();

        /// <summary>
        /// Must run before any skill or MCP handler, since those handlers use the two paths set
        /// here.
        /// </summary>
        private void InitSkillAndMcp()
        {
            _skillsPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "WordAgentSkills");

            _mcpConfigPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WordOllama", "mcp-servers.json");

            LoadSkillsList();
            LoadMcpServers();
        }

        /// <summary>
        /// Reloads the skills from disk and binds a new display list each time. Each row's
        /// FolderPath is the folder containing the skill file; DeleteSkill_Click deletes whatever
        /// folder path arrives in its button's Tag.
        /// </summary>
        private void LoadSkillsList()
        {
            _skillManager.LoadSkills(_skillsPath);

            var displayItems = new ObservableCollection<SkillDisplayItem>();
            foreach (var skill in _skillManager.GetAllSkills())
            {
                displayItems.Add(new SkillDisplayItem
                {
                    Name = skill.Name,
                    Description = skill.Description,
                    FolderPath = System.IO.Path.GetDirectoryName(skill.FilePath)
                });
            }
            SkillDataGrid.ItemsSource = displayItems;
        }

        private void OpenSkillFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!System.IO.Directory.Exists(_skillsPath))
                System.IO.Directory.CreateDirectory(_skillsPath);
            // The folder is created first so that Explorer always opens an existing folder.
            System.Diagnostics.Process.Start("explorer.exe", _skillsPath);
        }

        /// <summary>
        /// Extracts a chosen ZIP into a new folder under the skills folder, then requires a
        /// SKILL.md file. If the file is at the top, the import is done. If it sits in the
        /// archive's single wrapper folder, that folder's contents are moved up one level. If there
        /// is no SKILL.md anywhere, the extracted folder is deleted and the import fails.
        /// </summary>
        private void ImportSkillZip_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择 Skill ZIP 文件",
                Filter = "ZIP 文件|*.zip",
                Multiselect = false
            };

            if (dlg.ShowDialog() != true) return;

            try
            {
                if (!System.IO.Directory.Exists(_skillsPath))
                    System.IO.Directory.CreateDirectory(_skillsPath);

                var fileName = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
                var targetDir = System.IO.Path.Combine(_skillsPath, fileName);
                int counter = 1;
                // A name that is taken gets a counter suffix: if "notes" exists, the next import
                // tries "notes_1", then "notes_2", and so on, so older imports are never
                // overwritten.
                while (System.IO.Directory.Exists(targetDir))
                {
                    targetDir = System.IO.Path.Combine(_skillsPath, $"{fileName}_{counter}");
                    counter++;
                }

                System.IO.Compression.ZipFile.ExtractToDirectory(dlg.FileName, targetDir);

                if (!System.IO.File.Exists(System.IO.Path.Combine(targetDir, "SKILL.md")))
                {
                    var subSkillFiles = System.IO.Directory.GetFiles(
                        targetDir, "SKILL.md", System.IO.SearchOption.AllDirectories);

                    // Only the first SKILL.md found is considered. If it is nested deeper, or the
                    // archive has more than one top-level folder, the layout is kept as extracted.
                    if (subSkillFiles.Length > 0)
                    {
                        var subDir = System.IO.Path.GetDirectoryName(subSkillFiles[0]);
                        var topDirs = System.IO.Directory.GetDirectories(targetDir);
                        // Worked example: notes.zip holding notes\SKILL.md extracts to
                        // ...\notes\notes\SKILL.md, and the moves turn it into ...\notes\SKILL.md.
                        // Names already present at the top are not overwritten.
                        if (topDirs.Length == 1 && string.Equals(topDirs[0], subDir, StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var dir in System.IO.Directory.GetDirectories(subDir))
                            {
                                var dest = System.IO.Path.Combine(targetDir, System.IO.Path.GetFileName(dir));
                                if (!System.IO.Directory.Exists(dest))
                                    System.IO.Directory.Move(dir, dest);
                            }
                            foreach (var file in System.IO.Directory.GetFiles(subDir))
                            {
                                var dest = System.IO.Path.Combine(targetDir, System.IO.Path.GetFileName(file));
                                if (!System.IO.File.Exists(dest))
                                    System.IO.File.Move(file, dest);
                            }
                            // Removes the emptied wrapper folder along with anything left in it; a
                            // failure here does not fail the import.
                            try { System.IO.Directory.Delete(subDir, true); } catch { }
                        }
                    }
                    else
                    {
                        // Removes everything that was extracted, so a bad archive leaves no folder
                        // behind.
                        System.IO.Directory.Delete(targetDir, true);
                        System.Windows.MessageBox.Show("ZIP 文件中未找到 SKILL.md，导入失败。",
                            "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                LoadSkillsList();
                Globals.Ribbons.Ribbon1.ShowNotification($"Skill \"{fileName}\" 导入成功！");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"导入失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshSkills_Click(object sender, RoutedEventArgs e)
        {
            LoadSkillsList();
        }

        /// <summary>
        /// Deletes the skill folder in the button's Tag, with all its contents, after confirmation.
        /// It then reloads the list from disk rather than removing a single row.
        /// </summary>
        private void DeleteSkill_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (btn == null) return;
            var folderPath = btn.Tag as string;
            if (folderPath == null) return;

            var result = System.Windows.MessageBox.Show(
                $"确定要删除 Skill 文件夹吗？\n{folderPath}\n\n此操作不可撤销。",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                if (System.IO.Directory.Exists(folderPath))
                    System.IO.Directory.Delete(folderPath, true);
                LoadSkillsList();
                Globals.Ribbons.Ribbon1.ShowNotification("Skill 已删除");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"删除失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadMcpServers()
        {
            // Cleared first, so a missing file or a parse error leaves an empty list. A file that
            // can't be read is reported and is not overwritten by SaveMcpServers.
            _mcpServers.Clear();
            try
            {
                // Servers are added to the existing collection instead of replacing it, so the
                // grid binding keeps the same object.
                foreach (var server in McpToolManager.ReadConfigs(_mcpConfigPath))
                    _mcpServers.Add(server);
            }
            catch (Exception ex)
            {
                _mcpConfigUnreadable = true;
                System.Windows.MessageBox.Show($"读取 MCP 配置失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            McpServerDataGrid.ItemsSource = _mcpServers;
        }

        /// <summary>
        /// Set only by a failed read in LoadMcpServers and never cleared in this class. Once set,
        /// every later save in this window is refused.
        /// </summary>
        private bool _mcpConfigUnreadable;

        /// <summary>
        /// Writes the whole server list as a JSON array of name, command, args and enabled values.
        /// If the earlier read failed, it throws into its own catch, so the user sees why nothing
        /// was written and the file on disk is not replaced.
        /// </summary>
        private void SaveMcpServers()
        {
            try
            {
                if (_mcpConfigUnreadable)
                    throw new InvalidOperationException("MCP 配置文件无法读取，未覆盖：" + _mcpConfigPath);
                var dir = System.IO.Path.GetDirectoryName(_mcpConfigPath);
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                var arr = new Newtonsoft.Json.Linq.JArray();
                foreach (var s in _mcpServers)
                {
                    arr.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["name"] = s.Name,
                        ["command"] = s.Command,
                        ["args"] = s.Args,
                        ["enabled"] = s.Enabled
                    });
                }
                // The file is fully overwritten, so servers removed from the collection disappear
                // from disk.
                System.IO.File.WriteAllText(_mcpConfigPath, arr.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"保存失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Set by the add and edit handlers and read by McpConfirm_Click to decide between adding
        /// and updating.
        /// </summary>
        private string _editingMcpName; // null = add mode, non-null = edit mode

        private void AddMcpServer_Click(object sender, RoutedEventArgs e)
        {
            _editingMcpName = null;
            McpPopupTitle.Text = "添加 MCP 服务器";
            McpNameBox.Text = "";
            McpCommandBox.Text = "";
            McpArgsBox.Text = "";
            McpNameBox.IsEnabled = true;
            McpServerPopup.IsOpen = true;
        }

        /// <summary>
        /// Opens the popup filled with the server named in the button's Tag. The name box is locked
        /// because the name is the key the confirm handler uses to find the entry again.
        /// </summary>
        private void EditMcpServer_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (btn == null) return;
            var name = btn.Tag as string;
            if (name == null) return;

            // Names are unique because add mode rejects duplicates, so the first match is the only
            // one.
            var server = _mcpServers.FirstOrDefault(s => s.Name == name);
            if (server == null) return;

            _editingMcpName = name;
            McpPopupTitle.Text = "编辑 MCP 服务器";
            McpNameBox.Text = server.Name;
            McpCommandBox.Text = server.Command;
            McpArgsBox.Text = server.Args;
            McpNameBox.IsEnabled = false; // don't allow renaming
            McpServerPopup.IsOpen = true;
        }

        /// <summary>
        /// After confirmation, removes the named server and saves. The save still runs if the name
        /// is no longer in the list.
        /// </summary>
        private void DeleteMcpServer_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (btn == null) return;
            var name = btn.Tag as string;
            if (name == null) return;

            var result = System.Windows.MessageBox.Show(
                $"确定要删除 MCP 服务器 \"{name}\" 吗？",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            var server = _mcpServers.FirstOrDefault(s => s.Name == name);
            if (server != null) _mcpServers.Remove(server);
            SaveMcpServers();
        }

        /// <summary>
        /// Trims all three fields. Name and command are required, but args may be empty. Add mode
        /// rejects a name already in the list, using a case-sensitive comparison. Edit mode changes
        /// the existing object in place and saves only if the entry is still there.
        /// </summary>
        private void McpConfirm_Click(object sender, RoutedEventArgs e)
        {
            var name = McpNameBox.Text?.Trim();
            var command = McpCommandBox.Text?.Trim();
            var args = McpArgsBox.Text?.Trim();

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(command))
            {
                System.Windows.MessageBox.Show("名称和命令不能为空。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_editingMcpName == null)
            {
                // Add mode
                if (_mcpServers.Any(s => s.Name == name))
                {
                    System.Windows.MessageBox.Show($"已存在名为 \"{name}\" 的服务器。", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _mcpServers.Add(new McpServerConfig { Name = name, Command = command, Args = args });
            }
            else
            {
                // Edit mode
                var server = _mcpServers.FirstOrDefault(s => s.Name == _editingMcpName);
                // If the edited server was deleted in the meantime, nothing changes, but the save
                // and refresh still run.
                if (server != null)
                {
                    server.Command = command;
                    server.Args = args;
                }
            }

            SaveMcpServers();
            // Redraws the rows so that values changed on an existing object are shown.
            McpServerDataGrid.Items.Refresh();
            McpServerPopup.IsOpen = false;
        }

        private void McpCancel_Click(object sender, RoutedEventArgs e)
        {
            McpServerPopup.IsOpen = false;
        }

        /// <summary>
        /// Saves the server list as it stands when the enabled box is clicked.
        /// </summary>
        private void ToggleMcpEnabled_Click(object sender, RoutedEventArgs e)
        {
            SaveMcpServers();
        }

        /// <summary>
        /// Reads the item's "Name" property by reflection, so any item type with that property
        /// works, OllamaModelInfo included. Items without it leave the model box unchanged.
        /// </summary>
        private void LinterOllamaModelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = LinterOllamaModelSelector.SelectedItem;
            if (selected != null)
            {
                var nameProp = selected.GetType().GetProperty("Name");
                if (nameProp != null)
                {
                    LinterModelBox.Text = nameProp.GetValue(selected)?.ToString() ?? "";
                }
            }
        }

        private void LinterOnlineModelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = LinterOnlineModelSelector.SelectedItem;
            if (selected != null)
            {
                // Online rows keep their name in "ModelName", which is why this selector looks up
                // a different property from the Ollama one.
                var modelNameProp = selected.GetType().GetProperty("ModelName");
                if (modelNameProp != null)
                {
                    LinterModelBox.Text = modelNameProp.GetValue(selected)?.ToString() ?? "";
                }
            }
        }

        /// <summary>
        /// Stores the flag and starts or stops the linter at once, without waiting for a save
        /// button.
        /// </summary>
        private void LinterEnabledToggle_Click(object sender, RoutedEventArgs e)
        {
            var toggle = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (toggle == null) return;

            Forms.SharedSettings.LinterEnabled = toggle.IsChecked == true;

            if (toggle.IsChecked == true)
            {
                Globals.ThisAddIn.StartSilentLinter();
            }
            else
            {
                Globals.ThisAddIn.StopSilentLinter();
            }
        }

        /// <summary>
        /// Applied as soon as the toggle is clicked; no save step is needed.
        /// </summary>
        private void SuppressAgentNotifToggle_Click(object sender, RoutedEventArgs e)
        {
            var toggle = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (toggle == null) return;
            Forms.SharedSettings.SuppressAgentNotifications = toggle.IsChecked == true;
        }

        /// <summary>
        /// Saves the linter fields to AppConfig separately from Save_btn_Click. The debounce is
        /// updated only for a positive whole number, so "0" or "abc" keep the old interval.
        /// ApplyLinterInterval runs after the save, using the values just written.
        /// </summary>
        private void SaveLinterSettings_Click(object sender, RoutedEventArgs e)
        {
            WordOllama.lib.AppConfig.Instance.LinterModel = LinterModelBox.Text?.Trim() ?? "";
            WordOllama.lib.AppConfig.Instance.LinterEndPoint = LinterEndPointBox.Text?.Trim() ?? "";
            if (int.TryParse(LinterDebounceBox.Text?.Trim(), out int sec) && sec > 0)
            {
                WordOllama.lib.AppConfig.Instance.LinterDebounceSeconds = sec;
            }
            WordOllama.lib.AppConfig.Save();
            Globals.ThisAddIn.ApplyLinterInterval();
            MessageBox.Show("静默审查设置已保存", "WordOllama", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion
    }
}
