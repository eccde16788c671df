using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WordOllama.lib;
using WordOllama.Models;
using WordOllama.ViewModels;
using Xunit;

namespace WordOllama.Tests
{
    public class ModelCallTests : IDisposable
    {
        /// <summary>
        /// Seven bytes of image data, reported back by the server only by their count.
        /// </summary>
        private static readonly string Image = Convert.ToBase64String(new byte[] { 137, 80, 78, 71, 1, 2, 3 });
        /// <summary>
        /// One function schema in the OpenAI tools format, with no parameters declared.
        /// </summary>
        private static readonly JArray Tools = JArray.Parse("[{\"type\":\"function\",\"function\":{\"name\":\"read_paragraph\",\"parameters\":{}}}]");
        private const string Ask = "call read_paragraph {\"index\": 2}";
        /// <summary>
        /// The text a tool-capable model's native call comes back as. The arguments are
        /// re-serialized without the space that Ask has.
        /// </summary>
        private const string Call = "[TOOL_CALL]\nname: read_paragraph\narguments: {\"index\":2}";
        private readonly ThisAddIn _addIn = TestEnv.AddIn;
        private readonly AppConfig _config = AppConfig.Instance;

        public ModelCallTests()
        {
            TestEnv.Init();
            // Chained assignment: both modes use the main provider until a test switches one of
            // them to "Select".
            _config.IMGMode = _config.HTMLMode = "Global";
            _config.LanguageMode = "Chinese";
            _config.ThinkingEnabled = false;
            // The pending image is static and is sent with the next chat call. Clearing it keeps
            // an image set by an earlier test out of later calls.
            DocumentAgent.PendingImageBase64 = null;
            TestEnv.UseOllama("qwen3:8b");
        }

        public void Dispose()
        {
            _config.IMGMode = _config.HTMLMode = "Global";
            _config.ThinkingEnabled = true;
        }

        private static List<Dictionary<string, string>> Turn(string text) =>
            new List<Dictionary<string, string>> { new Dictionary<string, string> { { "role", "user" }, { "content", text } } };

        private string ServerChat => TestEnv.Server.BaseUrl + "/v1/chat/completions";

        [Fact]
        public async Task GenerateModelSeletor_ByProviderAndMode()
        {
            Assert.Equal("[qwen3:8b] hi", await _addIn.GenerateModelSeletor("hi"));
            // The "HTML" mode still uses the main model while HTMLMode is "Global".
            Assert.Equal("[qwen3:8b] page", await _addIn.GenerateModelSeletor("page", null, "HTML"));
            Assert.Equal("[qwen3:8b] see [image: 7 bytes]", await _addIn.GenerateModelSeletor("see", Image, "IMG"));
            TestEnv.UseOpenAI("llama3.2:3b");
            Assert.Equal("[llama3.2:3b] hi", await _addIn.GenerateModelSeletor("hi"));
            Assert.Equal("[llama3.2:3b] see [image: 7 bytes]", await _addIn.GenerateModelSeletor("see", Image, "IMG"));
            // In Select mode, IMG calls go to IMGEndPoint and IMGModel even though the main
            // provider is OpenAI-compatible with llama3.2:3b.
            _config.IMGMode = "Select";
            (_config.IMGEndPoint, _config.IMGAPIKey, _config.IMGModel) = (ServerChat, "ollama", "qwen3:8b");
            Assert.Equal("[qwen3:8b] see [image: 7 bytes]", await _addIn.GenerateModelSeletor("see", Image, "IMG"));
            _config.HTMLMode = "Select";
            (_config.HTMLEndPoint, _config.HTMLAPIKey, _config.HTMLModel) = (ServerChat, "k", "tinyllama-notools:1.1b");
            Assert.Equal("[tinyllama-notools:1.1b] page", await _addIn.GenerateModelSeletor("page", null, "HTML"));
            _config.HTMLModel = "missing";
            // A failing call in Select mode gives null instead of throwing.
            Assert.Null(await _addIn.GenerateModelSeletor("page", null, "HTML"));
        }

        [Fact]
        public async Task AgentCalls_AnswerInTheToolProtocol()
        {
            // When tools are offered and the message asks for one, the reply is a tool call. With
            // an empty tools array the same message is answered as plain text.
            Assert.Equal(Call, await _addIn.GenerateModelSeletorChatWithTools(Turn(Ask), Tools, CancellationToken.None));
            Assert.Equal("[qwen3:8b] " + Ask, await _addIn.GenerateModelSeletorChatWithTools(Turn(Ask), new JArray(), CancellationToken.None));
            Assert.Equal("[qwen3:8b] hi", await _addIn.GenerateModelSeletorChat(Turn("hi")));
            TestEnv.UseOpenAI("llama3.2:3b");
            Assert.Equal(Call, await _addIn.GenerateModelSeletorChatWithTools(Turn(Ask), Tools, CancellationToken.None));
            DocumentAgent.PendingImageBase64 = Image;
            // With no tools offered, the chat call attaches the pending image.
            Assert.Equal("[llama3.2:3b] see [image: 7 bytes]", await _addIn.GenerateModelSeletorChat(Turn("see")));
            TestEnv.UseOllama("tinyllama-notools:1.1b");
            // A model that refuses tools gives this marker instead of an error.
            Assert.Equal("[TOOL_CALL_NOT_SUPPORTED]", await _addIn.GenerateModelSeletorChatWithTools(Turn(Ask), Tools, CancellationToken.None));
            TestEnv.UseOllama("missing");
            // An HTTP 404 for an unknown model becomes reply text that starts with "[API 错误] 404",
            // not an exception.
            Assert.StartsWith("[API 错误] 404", await _addIn.GenerateModelSeletorChat(Turn("hi")));
            // A token that is already cancelled ends the call before any reply. ThrowsAnyAsync
            // also accepts TaskCanceledException, which derives from OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _addIn.GenerateModelSeletorChatWithTools(Turn("hi"), Tools, new CancellationToken(true)));
        }

        [Fact]
        public async Task Thinking_IsAskedForOnlyWhenEnabled()
        {
            _config.ThinkingEnabled = true;
            _config.ReasoningEffort = "low";
            // The Ollama reply carries the model's thinking under "thinking". The
            // OpenAI-compatible reply below carries it under "reasoning_content" and shows the low
            // reasoning effort.
            Assert.Equal("Thinking (think) about: why", (string)(await OllamaFunctions.ChatAsync(Turn("why"), null, null, default))["thinking"]);
            // A model without thinking refuses "think", and is asked again without it.
            TestEnv.UseOllama("phi-nothink:2.7b");
            Assert.Equal("[phi-nothink:2.7b] why", await _addIn.GenerateModelSeletor("why"));
            var client = new OpenAIFunctions.ChatGPTClient(ServerChat, "k", "llama3.2:3b");
            Assert.Equal("Thinking (low) about: why", (string)(await client.ChatAsync(Turn("why"), null, null, default))["reasoning_content"]);
            _config.ThinkingEnabled = false;
            // With thinking disabled, no reasoning is asked for, so the reply has no
            // reasoning_content.
            Assert.Null((await client.ChatAsync(Turn("why"), null, null, default))["reasoning_content"]);
        }

        [Fact]
        public async Task LanguageCheck_SetsTheNextReplysLanguageInAutoMode()
        {
            _config.LanguageMode = "Auto";
            // In Auto mode the check sets a language hint for the next reply only. The second call
            // below has none.
            await _addIn.LanguageCheck("合同条款");
            Assert.Equal("[qwen3:8b] x\n\n请使用中文回答。", await _addIn.GenerateModelSeletor("x"));
            Assert.Equal("[qwen3:8b] x", await _addIn.GenerateModelSeletor("x"));
            await _addIn.LanguageCheck("Contract");
            Assert.Equal("[qwen3:8b] x\n\nPlease answer in English.", await _addIn.GenerateModelSeletor("x"));
            // In Chinese mode LanguageCheck sets no hint, even for English text.
            _config.LanguageMode = "Chinese";
            await _addIn.LanguageCheck("Contract");
            Assert.Equal("[qwen3:8b] x", await _addIn.GenerateModelSeletor("x"));
        }

        [Fact]
        public void Settings_AreSavedAndReloaded()
        {
            // A fresh AppConfig returns "" for an unset one-click setting, not null.
            Assert.Equal("", new AppConfig().GetSetting("C1_Prompt"));
            _config.SetSetting("C2_label", "摘要");
            _config.LinterDebounceSeconds = 45;
            AppConfig.Save();
            Assert.True(File.Exists(Path.Combine(TestEnv.AppData, "WordOllama", "config.json")));
            var reloaded = AppConfig.Load();
            // Both a one-click setting and a typed setting come back the same after Save and Load.
            Assert.Equal(("摘要", 45), (reloaded.GetSetting("C2_label"), reloaded.LinterDebounceSeconds));

            // The view-side configs write through SaveToSettings. A fresh Load shows their values,
            // and LoadFromSettings reads them back.
            new AiProviderConfig { Mode = "ChatGPT", ChatGPTModel = "m1", HTMLMode = "Select", OllamaTemperature = 1.5 }.SaveToSettings();
            new AppSettings { LanguageMode = "Chinese", AgentMaxIterations = 7 }.SaveToSettings();
            reloaded = AppConfig.Load();
            Assert.Equal(("ChatGPT", "m1", "Select", 1.5, "Chinese", 7),
                (reloaded.AIMode, reloaded.ChatGPTModel, reloaded.HTMLMode, reloaded.OllamaTemperature, reloaded.LanguageMode, reloaded.AgentMaxIterations));
            var provider = new AiProviderConfig();
            provider.LoadFromSettings();
            var settings = new AppSettings();
            settings.LoadFromSettings();
            Assert.Equal(("m1", 7), (provider.ChatGPTModel, settings.AgentMaxIterations));
        }

        [Fact]
        public async Task TranslatorAndWriting_ShowTheReply()
        {
            var translator = new TranslatorViewModel { TargetLanguage = "法语" };
            // With no source text, TranslateAsync leaves TranslatedText empty. The echoed prompt
            // later shows the target language put into the instruction.
            await translator.TranslateAsync();
            Assert.Equal("", translator.TranslatedText);
            translator.SourceText = "good morning";
            await translator.TranslateAsync();
            Assert.Contains("翻译成法语。请只输出翻译后的文本。\n输入：good morning\n输出：", translator.TranslatedText);

            var writing = new WritingViewModel();
            var done = new TaskCompletionSource<string>();
            // The commands run without being awaited. ProcessingCompleted signals the result, and
            // WhenAny waits at most 10 seconds; Assert.Same fails if the delay finishes first.
            writing.ProcessingCompleted += r => done.TrySetResult(r);
            writing.PolishCommand.Execute(null);
            // With empty source text, polishing gives no result.
            Assert.Equal("", writing.ResultText);
            writing.SourceText = "The party shall pay.";
            _config.LanguageMode = "Auto";
            writing.PolishCommand.Execute(null);
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
            Assert.Contains("请润色以下文本", writing.ResultText);
            // In Auto mode the English source adds the English hint after the text's end marker.
            Assert.EndsWith("【文本开始】\n\nThe party shall pay.\n【文本结束】\n\nPlease answer in English.", writing.ResultText);
            // A fresh completion source is needed because the previous one is already completed.
            done = new TaskCompletionSource<string>();
            writing.RiskAnalysisCommand.Execute(null);
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
            Assert.Contains("法律风险分析", writing.ResultText);
        }

        [Fact]
        public async Task HtmlCreator_ExtractsTheHtmlByItsThreeRules()
        {
            var vm = new HtmlCreatorViewModel();
            // With an empty requirement, nothing is generated and no status is shown.
            await vm.GenerateAsync();
            Assert.Equal(("", ""), (vm.GeneratedHtml, vm.StatusMessage));
            // Rule one: the text inside a fenced html block is kept, which drops the lines before
            // and after it.
            vm.UserRequirement = "Sure:\n```html\n<p>x</p>\n```\nbye";
            await vm.GenerateAsync();
            Assert.Equal("<p>x</p>", vm.GeneratedHtml);
            // Rule two: without a fence, everything from <!DOCTYPE html> onwards is kept.
            vm.UserRequirement = "a page <!DOCTYPE html><p>y</p>";
            await vm.GenerateAsync();
            Assert.Equal("<!DOCTYPE html><p>y</p>", vm.GeneratedHtml);
            // Rule three: with neither marker, the whole reply is kept. Here that is the echoed
            // prompt, which ends with the requirement.
            vm.UserRequirement = "a clock";
            await vm.GenerateAsync();
            Assert.StartsWith("[qwen3:8b] 你是一名全栈专家", vm.GeneratedHtml);
            Assert.EndsWith("以下为用户需求：a clock", vm.GeneratedHtml);
        }

        [Fact]
        public void HtmlCreator_SavesListsAndDeletesInCreateHtmlsFolder()
        {
            var vm = new HtmlCreatorViewModel { GeneratedHtml = "<p>z</p>", FileName = "clock" };
            string file = Path.Combine(TestEnv.AppData, "WordOllama", "HTMLS", "clock.html");
            // Saving writes FileName plus ".html" into the HTMLS folder under WordOllama and adds
            // the file to SavedFiles. DeleteCommand removes both the file and the list entry.
            vm.SaveCommand.Execute(null);
            Assert.Equal("<p>z</p>", File.ReadAllText(file));
            Assert.Contains("clock.html", vm.SavedFiles);
            vm.DeleteCommand.Execute(null);
            Assert.False(File.Exists(file));
            Assert.DoesNotContain("clock.html", vm.SavedFiles);
        }

        [Fact]
        public async Task Chat_SendsTheHistoryToEitherProvider()
        {
            var provider = new AiProviderConfig();
            provider.LoadFromSettings();
            var chat = new ChatViewModel(provider);
            // Sending empty input adds no message.
            await chat.SendAsync();
            Assert.Empty(chat.Messages);
            chat.InputText = "first";
            await chat.SendAsync();
            // User and assistant messages alternate, so the replies are at indexes 1 and 3.
            Assert.Equal("[qwen3:8b] first", chat.Messages[1].Content);
            TestEnv.UseOpenAI("llama3.2:3b");
            // The view model keeps the provider object it was given, so reloading that object is
            // enough to switch to the OpenAI-compatible API.
            provider.LoadFromSettings();
            chat.InputText = "second";
            await chat.SendAsync();
            Assert.Equal("[llama3.2:3b] second", chat.Messages[3].Content);
            provider.ChatGPTModel = "missing";
            chat.InputText = "third";
            await chat.SendAsync();
            // The failed call adds the user's message but no reply, giving 5 messages. The error
            // appears in StatusMessage.
            Assert.Equal(5, chat.Messages.Count);
            Assert.StartsWith("遇到错误：404", chat.StatusMessage);
        }
    }
}
