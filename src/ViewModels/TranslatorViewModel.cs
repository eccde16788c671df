/*
 * Wraps the source text in a translation prompt, sends it to the add-in's model selector, and
 * stores the reply in TranslatedText. TranslateAsync sets IsTranslating and a status and builds
 * the prompt from TargetLanguage and SourceText. On success it clears the status and raises
 * TranslationCompleted; on failure it shows the exception message instead. SwapTexts exchanges
 * source and result so a translation can be fed back in.
 */
using System;
using System.Threading.Tasks;

namespace WordOllama.ViewModels
{
    public class TranslatorViewModel : Models.ObservableModel
    {
        private string _sourceText = "";
        public string SourceText
        {
            get => _sourceText;
            set => SetProperty(ref _sourceText, value);
        }

        private string _translatedText = "";
        public string TranslatedText
        {
            get => _translatedText;
            set => SetProperty(ref _translatedText, value);
        }

        /// <summary>
        /// Inserted verbatim into the prompt, so it must be a language name the model understands;
        /// no list of allowed values is enforced here.
        /// </summary>
        private string _targetLanguage = "英语";
        public string TargetLanguage
        {
            get => _targetLanguage;
            set => SetProperty(ref _targetLanguage, value);
        }

        private bool _comparisonMode;
        public bool ComparisonMode
        {
            get => _comparisonMode;
            set => SetProperty(ref _comparisonMode, value);
        }

        private bool _isTranslating;
        public bool IsTranslating
        {
            get => _isTranslating;
            set
            {
                SetProperty(ref _isTranslating, value);
                // Keeps the computed IsNotTranslating binding in step with the flag.
                OnPropertyChanged(nameof(IsNotTranslating));
            }
        }

        public bool IsNotTranslating => !IsTranslating;

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public RelayCommand TranslateCommand { get; }
        public RelayCommand SwapCommand { get; }

        public TranslatorViewModel()
        {
            // The command blocks re-entry while a translation is running; TranslateAsync itself
            // only rejects blank source text.
            TranslateCommand = new RelayCommand(async () => await TranslateAsync(), () => !IsTranslating && !string.IsNullOrWhiteSpace(SourceText));
            SwapCommand = new RelayCommand(SwapTexts);
        }

        public async Task TranslateAsync()
        {
            if (string.IsNullOrWhiteSpace(SourceText)) return;

            IsTranslating = true;
            StatusMessage = Properties.Resources.生成中请耐心等待;

            try
            {
                // The source follows the prompt's input label and the string ends with the output
                // label, so the model's answer is expected to be the translation alone.
                var prompt = $"你是一台翻译器。你的任务是将各种语言的文本翻译成{TargetLanguage}。请只输出翻译后的文本。\n输入：{SourceText}\n输出：";
                var result = await Globals.ThisAddIn.GenerateModelSeletor(prompt, null, null);
                TranslatedText = result;
                // Success clears the status instead of setting an idle message.
                StatusMessage = "";
                TranslationCompleted?.Invoke(result);
            }
            catch (Exception ex)
            {
                StatusMessage = Properties.Resources.遇到错误 + ex.Message;
            }
            finally
            {
                IsTranslating = false;
            }
        }

        private void SwapTexts()
        {
            var temp = SourceText;
            // Swapping twice restores the original pair. An empty result becomes the new source,
            // which makes TranslateCommand's can-execute return false.
            SourceText = TranslatedText;
            TranslatedText = temp;
        }

        public event Action<string> TranslationCompleted;
    }
}
