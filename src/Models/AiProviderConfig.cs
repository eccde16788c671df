/*
 * Holds a bindable copy of the AI provider settings. Mode picks between an Ollama group and a
 * ChatGPT group, each with its own endpoint, model, token limit and temperature. Separate model,
 * endpoint, key and mode groups exist for IMG and HTML. LoadFromSettings copies every value in
 * from the shared AppConfig.Instance. SaveToSettings copies them all back and persists them. Edits
 * made through the properties stay in this object until SaveToSettings runs, and the field
 * defaults apply only until LoadFromSettings overwrites them.
 */
using WordOllama.lib;

namespace WordOllama.Models
{
    public class AiProviderConfig : ObservableModel
    {
        /// <summary>
        /// These defaults are used only by an instance that has not yet called LoadFromSettings;
        /// that call replaces every one of them.
        /// </summary>
        private string _mode = "Ollama";
        private string _ollamaEndPoint = "http://localhost:11434";
        private string _ollamaModel = "llama3";
        private int _ollamaMaxToken = 4096;
        private double _ollamaTemperature = 0.7;
        private bool _ollamaNetMode = false;

        private string _chatGptEndPoint = "";
        private string _chatGptKey = "";
        private string _chatGptModel = "gpt-4o";
        private int _chatGptMaxToken = 4096;
        private double _chatGptTemperature = 0.7;

        /// <summary>
        /// The IMG and HTML groups start with empty model, endpoint and key and with mode "Global".
        /// The mode is a free string that this class never checks.
        /// </summary>
        private string _imgModel = "";
        private string _imgEndPoint = "";
        private string _imgApiKey = "";
        private string _imgMode = "Global";

        private string _htmlModel = "";
        private string _htmlEndPoint = "";
        private string _htmlApiKey = "";
        private string _htmlMode = "Global";

        /// <summary>
        /// MainViewModel.UpdateModelLabel treats only the exact, case-sensitive "Ollama" as the
        /// Ollama provider. Every other value, including an empty string, is labelled as ChatGPT.
        /// </summary>
        public string Mode
        {
            get => _mode;
            set => SetProperty(ref _mode, value);
        }

        public string OllamaEndPoint
        {
            get => _ollamaEndPoint;
            set => SetProperty(ref _ollamaEndPoint, value);
        }

        public string OllamaModel
        {
            get => _ollamaModel;
            set => SetProperty(ref _ollamaModel, value);
        }

        /// <summary>
        /// No range is enforced on token limits or temperatures. Zero, negative or very large
        /// values are stored and saved exactly as given.
        /// </summary>
        public int OllamaMaxToken
        {
            get => _ollamaMaxToken;
            set => SetProperty(ref _ollamaMaxToken, value);
        }

        public double OllamaTemperature
        {
            get => _ollamaTemperature;
            set => SetProperty(ref _ollamaTemperature, value);
        }

        public bool OllamaNetMode
        {
            get => _ollamaNetMode;
            set => SetProperty(ref _ollamaNetMode, value);
        }

        public string ChatGPTEndPoint
        {
            get => _chatGptEndPoint;
            set => SetProperty(ref _chatGptEndPoint, value);
        }

        public string ChatGPTKey
        {
            get => _chatGptKey;
            set => SetProperty(ref _chatGptKey, value);
        }

        public string ChatGPTModel
        {
            get => _chatGptModel;
            set => SetProperty(ref _chatGptModel, value);
        }

        public int ChatGPTMaxToken
        {
            get => _chatGptMaxToken;
            set => SetProperty(ref _chatGptMaxToken, value);
        }

        public double ChatGPTTemperature
        {
            get => _chatGptTemperature;
            set => SetProperty(ref _chatGptTemperature, value);
        }

        public string IMGModel
        {
            get => _imgModel;
            set => SetProperty(ref _imgModel, value);
        }

        public string IMGEndPoint
        {
            get => _imgEndPoint;
            set => SetProperty(ref _imgEndPoint, value);
        }

        public string IMGAPIKey
        {
            get => _imgApiKey;
            set => SetProperty(ref _imgApiKey, value);
        }

        public string IMGMode
        {
            get => _imgMode;
            set => SetProperty(ref _imgMode, value);
        }

        public string HTMLModel
        {
            get => _htmlModel;
            set => SetProperty(ref _htmlModel, value);
        }

        public string HTMLEndPoint
        {
            get => _htmlEndPoint;
            set => SetProperty(ref _htmlEndPoint, value);
        }

        public string HTMLAPIKey
        {
            get => _htmlApiKey;
            set => SetProperty(ref _htmlApiKey, value);
        }

        public string HTMLMode
        {
            get => _htmlMode;
            set => SetProperty(ref _htmlMode, value);
        }

        /// <summary>
        /// Each assignment goes through a setter, so PropertyChanged fires only for values that
        /// differ from the current ones. Nothing is validated: whatever AppConfig holds, null
        /// strings included, is taken over unchanged.
        /// </summary>
        public void LoadFromSettings()
        {
            var settings = AppConfig.Instance;
            Mode = settings.AIMode;
            OllamaEndPoint = settings.OllamaEndPoint;
            OllamaModel = settings.OllamaModel;
            OllamaMaxToken = settings.OllamaMaxToken;
            OllamaTemperature = settings.OllamaTemperature;
            OllamaNetMode = settings.OllamaNetMode;
            ChatGPTEndPoint = settings.ChatGPTEndPoint;
            ChatGPTKey = settings.ChatGPTKey;
            ChatGPTModel = settings.ChatGPTModel;
            ChatGPTMaxToken = settings.ChatGPTMaxToken;
            ChatGPTTemperature = settings.ChatGPTTemperature;
            IMGModel = settings.IMGModel;
            IMGEndPoint = settings.IMGEndPoint;
            IMGAPIKey = settings.IMGAPIKey;
            IMGMode = settings.IMGMode;
            HTMLModel = settings.HTMLModel;
            HTMLEndPoint = settings.HTMLEndPoint;
            HTMLAPIKey = settings.HTMLAPIKey;
            HTMLMode = settings.HTMLMode;
        }

        /// <summary>
        /// Writes all nineteen values back into AppConfig.Instance first and only then calls
        /// AppConfig.Save. If Save throws, the shared in-memory settings have already been changed.
        /// </summary>
        public void SaveToSettings()
        {
            var settings = AppConfig.Instance;
            settings.AIMode = Mode;
            settings.OllamaEndPoint = OllamaEndPoint;
            settings.OllamaModel = OllamaModel;
            settings.OllamaMaxToken = OllamaMaxToken;
            settings.OllamaTemperature = OllamaTemperature;
            settings.OllamaNetMode = OllamaNetMode;
            settings.ChatGPTEndPoint = ChatGPTEndPoint;
            settings.ChatGPTKey = ChatGPTKey;
            settings.ChatGPTModel = ChatGPTModel;
            settings.ChatGPTMaxToken = ChatGPTMaxToken;
            settings.ChatGPTTemperature = ChatGPTTemperature;
            settings.IMGModel = IMGModel;
            settings.IMGEndPoint = IMGEndPoint;
            settings.IMGAPIKey = IMGAPIKey;
            settings.IMGMode = IMGMode;
            settings.HTMLModel = HTMLModel;
            settings.HTMLEndPoint = HTMLEndPoint;
            settings.HTMLAPIKey = HTMLAPIKey;
            settings.HTMLMode = HTMLMode;
            AppConfig.Save();
        }
    }
}
