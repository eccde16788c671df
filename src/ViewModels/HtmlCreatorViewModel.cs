/*
 * Drives a page that turns a typed requirement into a single-file HTML app. GenerateAsync puts a
 * fixed instruction prompt from resources in front of the requirement and sends it through
 * Globals.ThisAddIn.GenerateModelSeletor with the "HTML" selector. It then cuts the reply down to
 * its HTML, stores it in GeneratedHtml and passes it to HtmlGenerated listeners. Save and Delete
 * write or remove FileName plus ".html" in the HTMLS folder under AppConfig.ConfigDir and then
 * reload SavedFiles. Run shows the in-memory HTML in a WebView window. IsGenerating marks a
 * request in flight and is checked by GenerateCommand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace WordOllama.ViewModels
{
    public class HtmlCreatorViewModel : Models.ObservableModel
    {
        private string _userRequirement = "";
        public string UserRequirement
        {
            get => _userRequirement;
            set => SetProperty(ref _userRequirement, value);
        }

        private string _generatedHtml = "";
        public string GeneratedHtml
        {
            get => _generatedHtml;
            set => SetProperty(ref _generatedHtml, value);
        }

        private string _fileName = "";
        public string FileName
        {
            get => _fileName;
            set => SetProperty(ref _fileName, value);
        }

        private bool _isGenerating;
        public bool IsGenerating
        {
            get => _isGenerating;
            set
            {
                // IsNotGenerating is computed, so its change has to be announced by hand. It is
                // raised on every set, even when SetProperty found the value unchanged.
                SetProperty(ref _isGenerating, value);
                OnPropertyChanged(nameof(IsNotGenerating));
            }
        }

        public bool IsNotGenerating => !IsGenerating;

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// LoadSavedFiles edits this list in place, so PropertyChanged fires only when the whole
        /// list is replaced through the setter.
        /// </summary>
        private List<string> _savedFiles = new List<string>();
        public List<string> SavedFiles
        {
            get => _savedFiles;
            set => SetProperty(ref _savedFiles, value);
        }

        public RelayCommand GenerateCommand { get; }
        public RelayCommand SaveCommand { get; }
        public RelayCommand RunCommand { get; }
        public RelayCommand DeleteCommand { get; }

        public event Action<string> HtmlGenerated;

        public HtmlCreatorViewModel()
        {
            // GenerateCommand may run only when no request is in flight and the requirement is not
            // blank. GenerateAsync repeats the blank check, so a direct call with blank input
            // returns without touching any state.
            GenerateCommand = new RelayCommand(
                async () => await GenerateAsync(),
                () => !IsGenerating && !string.IsNullOrWhiteSpace(UserRequirement));

            SaveCommand = new RelayCommand(
                () => SaveHtml(),
                () => !string.IsNullOrWhiteSpace(GeneratedHtml));

            RunCommand = new RelayCommand(
                () => RunHtml(),
                () => !string.IsNullOrWhiteSpace(GeneratedHtml));

            DeleteCommand = new RelayCommand(
                () => DeleteFile(), null);
        }

        public async Task GenerateAsync()
        {
            if (string.IsNullOrWhiteSpace(UserRequirement))
                return;

            // The finally block resets IsGenerating on success and on error alike, so the busy
            // state cannot stick after a failed call.
            IsGenerating = true;
            StatusMessage = Properties.Resources.生成中请耐心等待;

            try
            {
                string userPrompt = Properties.Resources.你是一名全栈专家擅长为用户生成所需的HTML5应用你生成的应用应该有专业的HTML5CSS和JavaScript你需要全部输出成完整的HTML不要把CSS和JS分开文件输出页面应该是自适应的你输出的应该以Html代码为格式除了注释外不要生成任何说明文字以下为用户需求;
                userPrompt += UserRequirement;

                // The third argument "HTML" is what sets this call apart from MainViewModel's
                // translation call, which passes null there.
                var response = await Globals.ThisAddIn.GenerateModelSeletor(userPrompt, null, "HTML");

                GeneratedHtml = ExtractHtmlFromResponse(response);
                HtmlGenerated?.Invoke(GeneratedHtml);
                // The status is cleared only on success. On failure GeneratedHtml keeps its
                // previous value and the status shows the error text.
                StatusMessage = "";
            }
            catch (Exception ex)
            {
                StatusMessage = Properties.Resources.发送提示词失败 + ex.Message;
            }
            finally
            {
                IsGenerating = false;
            }
        }

        /// <summary>
        /// Tries three sources in order: the body of a ```html fence, then everything from the
        /// first "&lt;!DOCTYPE", then everything from the first "&lt;html". When none matches, the
        /// whole reply is returned unchanged. Example: "Here:\n```html\n&lt;p&gt;x&lt;/p&gt;\n```"
        /// puts the fence at 6 and the line break at 13, so the body starts at 14; the closing
        /// fence then cuts out "&lt;p&gt;x&lt;/p&gt;\n", which trims to "&lt;p&gt;x&lt;/p&gt;".
        /// </summary>
        private string ExtractHtmlFromResponse(string response)
        {
            int startIndex = response.IndexOf("```html");
            if (startIndex >= 0)
            {
                // This skips the rest of the opening fence line, so the body starts on the line
                // after it, or right after the fence when no line break follows it.
                int lineEnd = response.IndexOf('\n', startIndex);
                startIndex = lineEnd >= 0 ? lineEnd + 1 : startIndex + "```html".Length;
                int endIndex = response.IndexOf("```", startIndex);
                // Without a closing fence, or with an empty body (endIndex equals startIndex), the
                // fence is skipped and the search below runs over the whole response.
                if (endIndex > startIndex)
                {
                    return response.Substring(startIndex, endIndex - startIndex).Trim();
                }
            }

            // The search is case-sensitive, so a lower-case "<!doctype" is not found. Text before
            // the match is dropped, and everything after it, trailing prose included, is kept.
            startIndex = response.IndexOf("<!DOCTYPE");
            if (startIndex < 0)
                startIndex = response.IndexOf("<html");

            if (startIndex >= 0)
            {
                return response.Substring(startIndex).Trim();
            }

            return response;
        }

        /// <summary>The folder CreateHTML saves its apps in.</summary>
        private static string HtmlsFolder => Path.Combine(lib.AppConfig.ConfigDir, "HTMLS");

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists. WriteAllText replaces any
        /// file of the same name without asking. Exceptions from either call are not caught here.
        /// </summary>
        private void SaveHtml()
        {
            Directory.CreateDirectory(HtmlsFolder);
            File.WriteAllText(Path.Combine(HtmlsFolder, FileName + ".html"), GeneratedHtml);
            LoadSavedFiles();
            StatusMessage = Properties.Resources.保存成功;
        }

        private void RunHtml()
        {
            // 与 CreateHTML 的运行按钮相同：在 WebView 窗口中显示生成的页面
            var webViewWindow = new WordOllama.NewUI.WebViewWindow();
            // A new window is opened on every run, and it shows the HTML held in memory, not the
            // saved file, so unsaved output can be viewed.
            webViewWindow.UpdateWebView(GeneratedHtml);
            webViewWindow.Show();
        }

        private void DeleteFile()
        {
            // When the folder exists, File.Delete does not throw for an absent file, so deleting a
            // name not on disk only reloads the list.
            File.Delete(Path.Combine(HtmlsFolder, FileName + ".html"));
            LoadSavedFiles();
        }

        /// <summary>
        /// Lists bare .html file names from LocalApplicationData\WordOllama\HTMLS. If the folder
        /// does not exist, the list is left untouched. Errors are ignored, so the list stays as far
        /// as it got.
        /// </summary>
        public void LoadSavedFiles()
        {
            try
            {
                string htmlAppsFolder = HtmlsFolder;

                if (Directory.Exists(htmlAppsFolder))
                {
                    SavedFiles.Clear();
                    foreach (var file in Directory.GetFiles(htmlAppsFolder, "*.html"))
                    {
                        // Entries keep their ".html" extension, while SaveHtml and DeleteFile add
                        // ".html" to FileName. An entry taken from this list must lose its
                        // extension before it is used as FileName.
                        SavedFiles.Add(Path.GetFileName(file));
                    }
                }
            }
            catch { }
        }
    }
}
