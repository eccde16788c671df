using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DiffPlex;
using DiffPlex.Chunkers;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Microsoft.Office.Tools;
using WordOllama.lib;
using WordOllama.NewUI;
using Word = Microsoft.Office.Interop.Word;

namespace WordOllama
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// 设置保存入口：所有设置都在 AppConfig 中，SaveSettings 只是把它写入文件
        /// </summary>
        public class SettingsManager
        {
            public void SaveSettings()
            {
                AppConfig.Save();
            }
        }

        public readonly SettingsManager _settingsManager = new SettingsManager();

        // Panes are made the first time they are shown (CreateAgentPane/CreateThinkingPane), so
        // Startup touches no WPF type.
        private CustomTaskPane _agentTaskPane;
        private CustomTaskPane _thinkingPane;
        private SilentLinter _linter;

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // Callers dereference AppConfig.Instance unchecked, so it is loaded before any UI.
            var config = AppConfig.Instance;
            // WriteAllText does not create the settings folder, so it is made here once.
            Directory.CreateDirectory(AppConfig.ConfigDir);
            if (config.LinterEnabled)
            {
                StartSilentLinter();
            }
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            // The tray icon would otherwise stay in the tray after Word closes.
            Globals.Ribbons.Ribbon1.notifyIcon?.Dispose();
        }

        /// <summary>
        /// 显示或隐藏 AI 助手窗格
        /// </summary>
        public void SetAgentPaneVisible(bool visible)
        {
            if (_agentTaskPane == null)
            {
                _agentTaskPane = CreateAgentPane();
            }
            _agentTaskPane.Visible = visible;
        }

        private CustomTaskPane CreateAgentPane()
        {
            return CustomTaskPanes.Add(new AgentTaskPane(), "AI 助手");
        }

        /// <summary>
        /// 显示或隐藏思考过程窗格
        /// </summary>
        public void SetThinkingPaneVisible(bool visible)
        {
            if (_thinkingPane == null)
            {
                _thinkingPane = CreateThinkingPane();
            }
            _thinkingPane.Visible = visible;
        }

        private CustomTaskPane CreateThinkingPane()
        {
            return CustomTaskPanes.Add(new ThinkingPane(), "思考过程");
        }

        /// <summary>
        /// 在思考过程窗格中显示模型的思考内容（窗格尚未创建时不做任何事）
        /// </summary>
        public void ShowThinking(string text)
        {
            if (_thinkingPane != null)
            {
                UpdateThinkingPane(text);
            }
        }

        private void UpdateThinkingPane(string text)
        {
            ((ThinkingPane)_thinkingPane.Control).UpdateThinkText(text);
        }

        /// <summary>
        /// 启动静默审查，结果写入 AI 助手窗格
        /// </summary>
        public void StartSilentLinter()
        {
            if (_agentTaskPane == null)
            {
                // The linter writes into the pane's panel, so the pane is made now but stays
                // hidden until a review finds something.
                _agentTaskPane = CreateAgentPane();
            }
            if (_linter == null)
            {
                _linter = new SilentLinter(Application, LinterModelCall, ((AgentTaskPane)_agentTaskPane.Control).Panel, () => SetAgentPaneVisible(true));
                // Word opens its documents after Startup: the baseline is retaken for each document opened or activated.
                Application.DocumentChange += _linter.CaptureSnapshot;
            }
            _linter.Start();
        }

        public void StopSilentLinter()
        {
            _linter?.Stop();
        }

        public void ApplyLinterInterval()
        {
            _linter?.ApplyInterval();
        }

        /// <summary>
        /// 静默审查使用的小模型：LinterModel 与 LinterEndPoint（完整的 chat/completions 地址）；
        /// 为空时使用 Ollama 的地址与模型
        /// </summary>
        private Task<string> LinterModelCall(string prompt)
        {
            var config = AppConfig.Instance;
            bool ollama = string.IsNullOrEmpty(config.LinterEndPoint);
            string endPoint = ollama ? config.OllamaEndPoint + "/v1/chat/completions" : config.LinterEndPoint;
            string model = string.IsNullOrEmpty(config.LinterModel) ? config.OllamaModel : config.LinterModel;
            // There is no linter key setting: Ollama takes any key, another endpoint gets the online key.
            var client = new OpenAIFunctions.ChatGPTClient(endPoint, ollama ? "ollama" : config.ChatGPTKey, model);
            var messages = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "role", "user" }, { "content", prompt } }
            };
            return client.ChatGPTChatAsync(messages, null);
        }

        /// <summary>
        /// 把文本作为新段落插入到 range 所在段落之后
        /// </summary>
        public void InsertTextBelowSelection(Word.Range range, string text)
        {
            Word.Range paragraph = range.Paragraphs[range.Paragraphs.Count].Range;
            int end = paragraph.End;
            paragraph.InsertParagraphAfter();
            // The new empty paragraph starts where the old one ended.
            paragraph.SetRange(end, end);
            paragraph.InsertAfter(text);
        }

        public enum DiffType
        {
            Unchanged,
            Deleted,
            Inserted
        }

        public class DiffResult
        {
            public string Text { get; set; }
            public DiffType Type { get; set; }
        }

        /// <summary>
        /// 按词比较原文与修改后的文本
        /// </summary>
        public List<DiffResult> GetDifferences(string original, string modified)
        {
            var model = new InlineDiffBuilder(new Differ()).BuildDiffModel(original ?? "", modified ?? "", false, false, new WordChunker());
            return model.Lines
                .Where(piece => piece.Type != ChangeType.Imaginary)
                .Select(piece => new DiffResult
                {
                    Text = piece.Text,
                    Type = piece.Type == ChangeType.Deleted ? DiffType.Deleted
                        : piece.Type == ChangeType.Inserted ? DiffType.Inserted
                        : DiffType.Unchanged
                })
                .ToList();
        }

        /// <summary>
        /// 对比两份 docx 文档，请模型站在 who 一方分析差异，结果写入新文档并返回
        /// </summary>
        public async Task<Word.Document> CompareAndAnalyzeDifferences(string path1, string path2, string who, IProgress<string> progress)
        {
            progress?.Report("正在读取文档...");
            Word.Document doc1 = Application.Documents.Open(path1);
            string text1 = doc1.Content.Text;
            doc1.Close();
            Word.Document doc2 = Application.Documents.Open(path2);
            string text2 = doc2.Content.Text;
            doc2.Close();

            progress?.Report("正在比较差异...");
            // Paragraph by paragraph: Word separates paragraphs with \r, which DiffPlex splits lines on.
            var differences = new StringBuilder();
            foreach (var line in InlineDiffBuilder.Diff(text1, text2).Lines)
            {
                if (line.Type == ChangeType.Deleted)
                {
                    differences.Append("[删除] ").Append(line.Text).Append('\r');
                }
                else if (line.Type == ChangeType.Inserted)
                {
                    differences.Append("[新增] ").Append(line.Text).Append('\r');
                }
            }

            progress?.Report("正在分析差异...");
            string prompt = "你是一名资深律师。以下是一份文档修改前后的差异（[删除] 为原文档中被删去的段落，[新增] 为修改后文档中新增的段落）。" +
                "请站在" + who + "的立场，逐条分析这些修改对" + who + "的影响与风险，并给出应对建议。\n\n" + differences.ToString().Replace('\r', '\n');
            string analysis = await GenerateModelSeletor(prompt);
            if (analysis == null)
            {
                throw new InvalidOperationException("模型没有返回结果，请检查设置");
            }

            progress?.Report("正在生成分析文档...");
            Word.Document output = Application.Documents.Add();
            output.Content.Text = "文档差异分析（我方身份：" + who + "）\r" +
                "原文档：" + path1 + "\r" +
                "修改后文档：" + path2 + "\r" +
                "一、差异\r" + differences +
                "二、分析\r" + analysis.Replace("\r\n", "\r").Replace('\n', '\r');
            progress?.Report("对比分析完成");
            return output;
        }

        #region VSTO 生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
