/*
 * Backs the main pane. Three translate commands send the current Word selection to the model with
 * a target language and insert the reply below the selection. UpdateModelLabel builds a
 * provider-and-model label from the shared AiProviderConfig. Nothing here listens to that config,
 * so the label changes only when UpdateModelLabel is called again.
 */
using System;
using System.Windows;
using WordOllama.lib;
using WordOllama.Models;

namespace WordOllama.ViewModels
{
    public class MainViewModel : ObservableModel
    {
        private readonly AiProviderConfig _aiConfig;
        private readonly AppSettings _appSettings;

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private string _currentModelLabel = "";
        public string CurrentModelLabel
        {
            get => _currentModelLabel;
            set => SetProperty(ref _currentModelLabel, value);
        }

        public RelayCommand TranslateToChineseCommand { get; }
        public RelayCommand TranslateToEnglishCommand { get; }
        public RelayCommand TranslateToLanguageCommand { get; }

        public MainViewModel(AiProviderConfig aiConfig, AppSettings appSettings)
        {
            _aiConfig = aiConfig;
            _appSettings = appSettings;

            TranslateToChineseCommand = new RelayCommand(async () => await QuickTranslateAsync("中文"), null);
            TranslateToEnglishCommand = new RelayCommand(async () => await QuickTranslateAsync("英文"), null);
            // The lambda reads SelectedLanguage each time the command runs, so a later change to
            // that setting applies without rebuilding the command.
            TranslateToLanguageCommand = new RelayCommand(async () => await QuickTranslateAsync(_appSettings.SelectedLanguage), null);
        }

        public async System.Threading.Tasks.Task QuickTranslateAsync(string targetLanguage)
        {
            var doc = Globals.ThisAddIn.Application.ActiveDocument;
            // The range is taken before any await, so the reply goes below the text that was
            // selected when the command started.
            var selectionRange = doc.Application.Selection.Range;
            var text = selectionRange.Text;

            // A blank or whitespace-only selection shows a message box and returns before
            // StatusMessage is set.
            if (string.IsNullOrWhiteSpace(text))
            {
                System.Windows.MessageBox.Show(WordOllama.Properties.Resources.请选择有效的文本进行批注);
                return;
            }

            StatusMessage = WordOllama.Properties.Resources.AI工作中;

            try
            {
                // The prompt names the target language, then gives the selected text after an
                // input marker and ends with an output marker for the model to continue.
                string prompt = "你是一台翻译器。将以下文本翻译成" + targetLanguage + "。只输出翻译后的文本。\n" +
                    "输入：" + text + "\n输出：";

                string result = await Globals.ThisAddIn.GenerateModelSeletor(prompt, null, null);
                // A null or empty reply inserts nothing, but the status is still cleared.
                if (!string.IsNullOrEmpty(result))
                {
                    Globals.ThisAddIn.InsertTextBelowSelection(selectionRange, result);
                }

                StatusMessage = "";
            }
            catch (Exception ex)
            {
                // There is no finally block here. After an error the status keeps the error text
                // until the next run overwrites it.
                StatusMessage = WordOllama.Properties.Resources.遇到错误 + ex.Message;
            }
        }

        public void UpdateModelLabel()
        {
            if (_aiConfig.Mode == "Ollama")
            {
                CurrentModelLabel = "Ollama: " + _aiConfig.OllamaModel;
            }
            else
            {
                CurrentModelLabel = "ChatGPT: " + _aiConfig.ChatGPTModel;
            }
        }
    }
}
