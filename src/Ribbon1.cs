/*
 * Backs the add-in's ribbon tab. On load it builds the main view model, fills the model label and
 * the one-click labels from settings, and loads the custom prompts. The four one-click buttons and
 * the custom prompt combo box both feed RunOneClick, which sends a prompt with the selected text
 * to the model. It writes the answer back as inserted text, a tracked replacement or a comment.
 * Other controls open windows or forward to the view model and ThisAddIn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json;
using WordOllama.Forms;
using WordOllama.lib;
using WordOllama.Models;
using WordOllama.NewUI;
using WordOllama.ViewModels;
using Word = Microsoft.Office.Interop.Word;

namespace WordOllama
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Shared with the view model created on load; ChangeRibbonLabels reloads it from settings
        /// before each label refresh.
        /// </summary>
        private readonly AiProviderConfig _aiConfig = new AiProviderConfig();
        private MainViewModel _mainViewModel;
        /// <summary>
        /// Never null: a missing file or a null deserialization result leaves an empty list.
        /// </summary>
        private List<CustomPrompt> _customPrompts = new List<CustomPrompt>();
        /// <summary>
        /// Created on first use and then reused; nothing here hides it again once it is shown.
        /// </summary>
        internal NotifyIcon notifyIcon;

        private static readonly string CustomPromptsPath = Path.Combine(AppConfig.ConfigDir, "OneClickCustomPrompts.json");

        private void Ribbon1_Load(object sender, RibbonUIEventArgs e)
        {
            // The view model must exist before ChangeRibbonLabels runs, because that method calls
            // into it.
            _mainViewModel = new MainViewModel(_aiConfig, new AppSettings());
            ChangeRibbonLabels();
            LoadCustomPrompts();
        }

        /// <summary>
        /// 刷新功能区上的模型名称与四个一键按钮的标签
        /// </summary>
        public void ChangeRibbonLabels()
        {
            _aiConfig.LoadFromSettings();
            _mainViewModel.UpdateModelLabel();
            ModelLabel.Label = _mainViewModel.CurrentModelLabel;
            foreach (var button in new[] { C1, C2, C3, C4 })
            {
                // An unset or emptied label gives back the designer's placeholder, so the button stays visible.
                string label = AppConfig.Instance.GetSetting(button.Name + "_label").ToString();
                // For C3 with no stored label, Substring(1) gives "3", so the label becomes "一键3".
                button.Label = string.IsNullOrEmpty(label) ? "一键" + button.Name.Substring(1) : label;
            }
        }

        /// <summary>
        /// 从 OneClickCustomPrompts.json 读取自定义提示词到下拉框（Function 为 In/InDiff/CM）
        /// </summary>
        public void LoadCustomPrompts()
        {
            // A missing file gives an empty list, and so does a file holding JSON null, through
            // the ?? fallback; malformed JSON throws.
            _customPrompts = File.Exists(CustomPromptsPath)
                ? JsonConvert.DeserializeObject<List<CustomPrompt>>(File.ReadAllText(CustomPromptsPath)) ?? new List<CustomPrompt>()
                : new List<CustomPrompt>();
            // Clearing first keeps repeated calls from duplicating entries.
            CustomPromptComboBox.Items.Clear();
            foreach (var prompt in _customPrompts)
            {
                var item = Factory.CreateRibbonDropDownItem();
                // Only the name is stored in the item. The prompt and function are found again by
                // name when the text changes, so duplicate names always resolve to the first
                // entry.
                item.Label = prompt.Name;
                CustomPromptComboBox.Items.Add(item);
            }
        }

        /// <summary>
        /// 托盘气泡通知
        /// </summary>
        public void ShowNotification(string message, int timeoutMs = 3000, ToolTipIcon icon = ToolTipIcon.Info)
        {
            if (notifyIcon == null)
            {
                notifyIcon = new NotifyIcon { Icon = SystemIcons.Information, Text = "WordOllama" };
            }
            notifyIcon.Visible = true;
            notifyIcon.BalloonTipTitle = "WordOllama";
            notifyIcon.BalloonTipText = message;
            notifyIcon.BalloonTipIcon = icon;
            notifyIcon.ShowBalloonTip(timeoutMs);
        }

        private async void OneClickButton_Click(object sender, RibbonControlEventArgs e)
        {
            // C1..C4 keep their prompt and function code under "C1_Prompt" / "C1_Funt" and so on.
            string name = e.Control.Name;
            // Both settings are converted with ToString without a null check, so every C button
            // needs its _Prompt and _Funt keys present.
            await RunOneClick(AppConfig.Instance.GetSetting(name + "_Prompt").ToString(), AppConfig.Instance.GetSetting(name + "_Funt").ToString());
        }

        private async void CustomPromptComboBox_TextChanged(object sender, RibbonControlEventArgs e)
        {
            // TextChanged also fires for typed text. Only an exact match with a prompt name runs a
            // prompt; any other text is ignored.
            var prompt = _customPrompts.FirstOrDefault(p => p.Name == CustomPromptComboBox.Text);
            if (prompt != null)
            {
                await RunOneClick(prompt.Prompt, prompt.Function);
            }
        }

        /// <summary>
        /// 用提示词加选中文本调用模型，按功能代码处理结果：
        /// In 插入到选区下方，InDiff 以修订方式替换选中文本，CM 作为批注添加
        /// </summary>
        private async Task RunOneClick(string prompt, string function)
        {
            Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            // Taken before the model call, so the result lands on the text that was sent.
            Word.Range range = Globals.ThisAddIn.Application.Selection.Range;
            // A whole selected paragraph includes its paragraph mark, so its text ends in "\r".
            string text = range.Text;
            // A bare insertion point or a whitespace-only selection stops here, before any model
            // call.
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowNotification("请先选择需要处理的文本", 2000, ToolTipIcon.Warning);
                return;
            }

            // The prompt comes first and the selection follows after a newline. On failure
            // GenerateModelSeletor returns null, which the next check turns into an error notice.
            string result = await Globals.ThisAddIn.GenerateModelSeletor(prompt + "\n" + text);
            if (string.IsNullOrEmpty(result))
            {
                ShowNotification("模型没有返回结果，请检查设置", 2000, ToolTipIcon.Error);
                return;
            }

            switch (function)
            {
                case "InDiff":
                    // The paragraph mark stays, so the replaced text does not join the next paragraph.
                    if (text.EndsWith("\r"))
                    {
                        // A selection "abc\r" spanning 10..14 narrows to 10..13, so only "abc" is
                        // replaced.
                        range.SetRange(range.Start, range.End - 1);
                    }
                    // The user's tracking state is saved and restored, so only this one
                    // replacement is forced to appear as a revision.
                    bool trackRevisions = doc.TrackRevisions;
                    doc.TrackRevisions = true;
                    range.Text = result;
                    doc.TrackRevisions = trackRevisions;
                    break;
                case "CM":
                    // The comment is anchored to the original selection, and the text itself is
                    // left unchanged.
                    doc.Comments.Add(range, result);
                    break;
                default:
                    // Any other code, including "In", null or an unknown value, inserts the result
                    // below the selection.
                    Globals.ThisAddIn.InsertTextBelowSelection(range, result);
                    break;
            }
        }

        private void TranslateToChineseButton_Click(object sender, RibbonControlEventArgs e)
        {
            _mainViewModel.TranslateToChineseCommand.Execute(null);
        }

        private void TranslateToEnglishButton_Click(object sender, RibbonControlEventArgs e)
        {
            _mainViewModel.TranslateToEnglishCommand.Execute(null);
        }

        private void AgentPaneToggle_Click(object sender, RibbonControlEventArgs e)
        {
            // The toggle's Checked value has already flipped when Click fires, so it gives the
            // visibility the user wants.
            Globals.ThisAddIn.SetAgentPaneVisible(AgentPaneToggle.Checked);
        }

        private void ThinkingPaneToggle_Click(object sender, RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.SetThinkingPaneVisible(ThinkingPaneToggle.Checked);
        }

        // Each window is opened in a handler of its own: a method naming a WPF type cannot run
        // where WPF is missing, and the handlers above must not depend on it.

        private void NewSettingButton_Click(object sender, RibbonControlEventArgs e)
        {
            new NewSetting().Show();
        }

        private void AboutButton_Click(object sender, RibbonControlEventArgs e)
        {
            // Only About is modal; every other window here opens modeless.
            new AboutWindow().ShowDialog();
        }

        private void AgentWindowButton_Click(object sender, RibbonControlEventArgs e)
        {
            new AgentWindow().Show();
        }

        private void ChatButton_Click(object sender, RibbonControlEventArgs e)
        {
            new ChatModeUI().Show();
        }

        private void TranslatorButton_Click(object sender, RibbonControlEventArgs e)
        {
            // translatorUI is hosted as the Content of a plain WPF Window built here with a fixed
            // size, and MootCourt is hosted the same way below.
            new System.Windows.Window { Title = "翻译器", Content = new translatorUI(), Width = 600, Height = 700 }.Show();
        }

        private void MootCourtButton_Click(object sender, RibbonControlEventArgs e)
        {
            new System.Windows.Window { Title = "模拟法庭", Content = new MootCourt(), Width = 800, Height = 700 }.Show();
        }

        private void ModWrittingButton_Click(object sender, RibbonControlEventArgs e)
        {
            new ModWritting().Show();
        }

        private void WritingButton_Click(object sender, RibbonControlEventArgs e)
        {
            new WritingWindow().Show();
        }

        private void TextToTableButton_Click(object sender, RibbonControlEventArgs e)
        {
            new TextToTableWindow().Show();
        }

        private void CreateHTMLButton_Click(object sender, RibbonControlEventArgs e)
        {
            new CreateHTML().Show();
        }

        private void ChatWithIMGButton_Click(object sender, RibbonControlEventArgs e)
        {
            new ChatWithIMG().Show();
        }

        private void DocxDiffButton_Click(object sender, RibbonControlEventArgs e)
        {
            new DocxDiffAnalyze().Show();
        }

        private void LawSearchButton_Click(object sender, RibbonControlEventArgs e)
        {
            new LawSearchWindow().Show();
        }

        private void CustomPromptButton_Click(object sender, RibbonControlEventArgs e)
        {
            new CustomPromptUI().Show();
        }
    }
}
