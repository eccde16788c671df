/*
 * Runs one of several fixed editing instructions over SourceText through the add-in's model
 * selector and puts the answer in ResultText. Seven commands pass a prompt header to
 * ProcessTextAsync, which appends the source and a closing marker; the risk-analysis command
 * builds its own prompt in ProcessRiskAnalysisAsync. Both paths call LanguageCheck on the text's
 * first characters before generating and set IsProcessing and StatusMessage around the call. They
 * raise ProcessingCompleted with the result on success and put the exception message in
 * StatusMessage on failure.
 */
using System;
using System.Threading.Tasks;

namespace WordOllama.ViewModels
{
    public class WritingViewModel : Models.ObservableModel
    {
        private string _sourceText = "";
        public string SourceText
        {
            get => _sourceText;
            set => SetProperty(ref _sourceText, value);
        }

        private string _resultText = "";
        public string ResultText
        {
            get => _resultText;
            set => SetProperty(ref _resultText, value);
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                SetProperty(ref _isProcessing, value);
                // IsNotProcessing is computed, so its change is announced here each time the flag
                // is set.
                OnPropertyChanged(nameof(IsNotProcessing));
            }
        }

        public bool IsNotProcessing => !IsProcessing;

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private bool _diffCheckEnabled;
        public bool DiffCheckEnabled
        {
            get => _diffCheckEnabled;
            set => SetProperty(ref _diffCheckEnabled, value);
        }

        public RelayCommand ExpandCommand { get; }
        public RelayCommand PolishCommand { get; }
        public RelayCommand SimplifyCommand { get; }
        public RelayCommand ContinueCommand { get; }
        public RelayCommand SummarizeCommand { get; }
        public RelayCommand TypoFixCommand { get; }
        public RelayCommand RewriteContractCommand { get; }
        public RelayCommand RiskAnalysisCommand { get; }

        public event Action<string> ProcessingCompleted;

        public WritingViewModel()
        {
            // Each prompt getter runs inside the lambda, when the command executes. Can-execute
            // checks only the busy flag, so these commands stay enabled with an empty box; the
            // blank check inside the method then makes them do nothing.
            ExpandCommand = new RelayCommand(async () => await ProcessTextAsync(GetExpandPrompt()), () => !IsProcessing);
            PolishCommand = new RelayCommand(async () => await ProcessTextAsync(GetPolishPrompt()), () => !IsProcessing);
            SimplifyCommand = new RelayCommand(async () => await ProcessTextAsync(GetSimplifyPrompt()), () => !IsProcessing);
            ContinueCommand = new RelayCommand(async () => await ProcessTextAsync(GetContinuePrompt()), () => !IsProcessing);
            SummarizeCommand = new RelayCommand(async () => await ProcessTextAsync(GetSummarizePrompt()), () => !IsProcessing);
            TypoFixCommand = new RelayCommand(async () => await ProcessTextAsync(GetTypoFixPrompt()), () => !IsProcessing);
            RewriteContractCommand = new RelayCommand(async () => await ProcessTextAsync(GetContractRewritePrompt()), () => !IsProcessing);
            RiskAnalysisCommand = new RelayCommand(async () => await ProcessRiskAnalysisAsync(), () => !IsProcessing);
        }

        /// <summary>
        /// promptTemplate is expected to end with the opening marker so the source lands between
        /// the two markers. This method is public, so callers outside the class can pass any
        /// header.
        /// </summary>
        public async Task ProcessTextAsync(string promptTemplate)
        {
            // Blank source returns before IsProcessing is touched, so no status change or event
            // occurs.
            if (string.IsNullOrWhiteSpace(SourceText)) return;

            IsProcessing = true;
            StatusMessage = Properties.Resources.AI工作中;

            try
            {
                // For source "abc", the prompt is the header (ending in the opening marker and two
                // newlines), then "abc", then a newline and the closing marker.
                var prompt = promptTemplate + SourceText + "\n【文本结束】";
                // Passes at most the first 10 characters: a 4-character source is passed whole,
                // and a 25-character one is cut to 10. It is awaited before generation, so a
                // failure here skips the model call and is caught below.
                await Globals.ThisAddIn.LanguageCheck(SourceText.Substring(0, Math.Min(SourceText.Length, 10)));
                var result = await Globals.ThisAddIn.GenerateModelSeletor(prompt, null, null);
                ResultText = result;
                // Subscribers receive the same string just stored in ResultText, and only on
                // success.
                ProcessingCompleted?.Invoke(result);
                StatusMessage = Properties.Resources.AI空闲中;
            }
            catch (Exception ex)
            {
                StatusMessage = Properties.Resources.遇到错误 + ex.Message;
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Follows the same flow as ProcessTextAsync, but with its own status text and a prompt
        /// that asks for a four-part structured analysis. The source is wrapped between the markers
        /// inline.
        /// </summary>
        private async Task ProcessRiskAnalysisAsync()
        {
            if (string.IsNullOrWhiteSpace(SourceText)) return;

            IsProcessing = true;
            StatusMessage = Properties.Resources.分析中;

            try
            {
                var prompt = "你是一位专精于法律和合同风险管理的资深律师。请对以下文本进行详细的法律风险分析和修改建议。\n" +
                    "请按照以下结构提供分析：\n" +
                    "1. 风险点分析 2. 修改建议 3. 修改示例 4. 额外防范建议\n\n" +
                    "【文本开始】\n" + SourceText + "\n【文本结束】";

                // Uses the same 10-character sample as ProcessTextAsync.
                await Globals.ThisAddIn.LanguageCheck(SourceText.Substring(0, Math.Min(SourceText.Length, 10)));
                var result = await Globals.ThisAddIn.GenerateModelSeletor(prompt, null, null);
                ResultText = result;
                ProcessingCompleted?.Invoke(result);
                StatusMessage = Properties.Resources.AI空闲中;
            }
            catch (Exception ex)
            {
                StatusMessage = Properties.Resources.遇到错误 + ex.Message;
            }
            finally
            {
                // Cleared in finally, so a failed generation still re-enables every command.
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Each getter returns a header ending in the opening marker and two newlines;
        /// ProcessTextAsync supplies the source and the closing marker.
        /// </summary>
        private string GetExpandPrompt()
        {
            return "你是一名顶级文字编辑。请将以下文本扩写，使其内容更详尽和丰富。保持原文核心意思和风格，增加相关细节。使用输入文本的语言输出。只输出扩写后的文本。\n\n【文本开始】\n\n";
        }

        private string GetPolishPrompt()
        {
            return "你是一名顶级文字编辑。请润色以下文本，改进用词、语法和结构，使其更专业和流畅。使用输入文本的语言输出。只输出润色后的文本。\n\n【文本开始】\n\n";
        }

        private string GetSimplifyPrompt()
        {
            return "你是一名顶级文字编辑。请简化和归纳以下文本，使其更紧凑易懂。使用输入文本的语言输出。只输出简化后的文本。\n\n【文本开始】\n\n";
        }

        private string GetContinuePrompt()
        {
            return "你是一名顶级文字编辑。请根据以下文本的风格和内容进行续写。使用输入文本的语言输出。只输出续写后的文本。\n\n【文本开始】\n\n";
        }

        private string GetSummarizePrompt()
        {
            return "你是一名顶级文字编辑。请归纳以下文本，提炼出核心内容和关键点。使用输入文本的语言输出。只输出归纳后的文本。\n\n【文本开始】\n\n";
        }

        private string GetTypoFixPrompt()
        {
            // Unlike the other headers, this one does not ask for output in the input's language.
            // It tells the model to reply with a fixed phrase when nothing is wrong, so ResultText
            // may hold that phrase instead of corrected text.
            return "你是一名精通文字校对的编辑。请检查并修正所有错别字、病句及误用标点。只更正明显错误，如无错误回复\"未发现错误\"。\n\n【文本开始】\n\n";
        }

        private string GetContractRewritePrompt()
        {
            return "你是一名资深大律师。请改写以下合同文本，使其更加公平和明确。使用输入文本的语言输出。只输出改写后的文本。\n\n【文本开始】\n\n";
        }
    }
}
