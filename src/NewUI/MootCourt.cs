/*
 * A WPF panel that copies the document's full text into an editable box once loaded, then, on
 * request, sends that text to a language model with a Chinese prompt. The prompt asks the model to
 * act as a senior judge and list numbered pretrial questions about a defence statement or a
 * complaint. The reply, or an error note, is shown in the response box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WordOllama.lib;

namespace WordOllama.NewUI {
    public partial class MootCourt : System.Windows.Controls.UserControl {
        public MootCourt() {
            this.InitializeComponent();
            // Text loading and theming wait for Loaded, after the visual tree and resources exist.
            this.Loaded += MootCourt_Loaded;
        }

        private void MootCourt_Loaded(object sender, RoutedEventArgs e) {
            this.LoadDocText();
            ThemeManager.ApplyTheme(this.Resources);
        }

        private void LoadDocText() {
            // The text is copied only on load, so the prompt uses whatever the user has edited in
            // this box, not the live document.
            this.docText.Text = Forms.GetText.FullText;
        }

        private async void GetResponse_Click(object sender, RoutedEventArgs e) {
            this.thisProgressBar.Show();
            await this.MootIt();
            // This line is always reached, because MootIt catches every exception itself.
            this.thisProgressBar.Hide();
        }

        private async Task MootIt() {
            // IsChecked is a nullable bool, so a null (indeterminate) radio state counts as
            // unchecked and keeps the defence-statement type.
            string type = "答辩状";
            if (this.IndictmentRadio.IsChecked == true) {
                type = "起诉状";
            }

            try {
                string prompt =
                    "你现在是一名经验丰富的中国高级法官,负责在庭审前的调查阶段对案件进行全面审查。你的目标是通过提出深入、有针对性的问题,帮助识别案件中可能存在的法律漏洞、事实矛盾或证据不足,从而完善诉讼准备工作。\n" +
                    "请按以下步骤进行:\n" +
                    $"a) 仔细阅读并分析所提供的{type}文本。\n" +
                    "b) 基于你的专业知识,针对文本中的关键事实、法律适用、证据链条等方面提出调查问题。\n" +
                    "c) 确保每个问题都能揭示案件的潜在弱点或需要进一步澄清的关键点。\n" +
                    "你提出的问题应当:\n" +
                    "\n" +
                    "具有法律专业性,触及案件的实质问题\n" +
                    "有助于发现事实真相或澄清法律适用\n" +
                    "能够揭示证据链条中的潜在缺陷\n" +
                    "有利于评估案件的整体强弱\n" +
                    "尽可能具体和有针对性,避免笼统或表面化\n" +
                    "尽可能输出问题\n" +
                    "\n" +
                    "请以编号列表的形式呈现你的问题,每个问题后简要说明其重要性或预期效果。\n" +
                    "示例输出格式:\n" +
                    "\n" +
                    "[具体问题1]\n" +
                    "\n" +
                    "重要性: [简要说明]\n" +
                    "\n" +
                    "\n" +
                    "[具体问题2]\n" +
                    "\n" +
                    "预期效果: [简要说明]\n" +
                    "...\n" +
                    "\n" +
                    $"请基于以上要求,对所提供的{type}进行分析,并提出你认为最关键的调查问题。你的专业见解将对案件的准备工作起到关键作用。\n" +
                    $"以下为待分析的{type}文本内容：\n" +
                    this.docText.Text;

                var answer = await Globals.ThisAddIn.GenerateModelSeletor(prompt, null, null);

                // A null or empty reply shows a fixed hint instead of an empty box.
                if (!string.IsNullOrEmpty(answer)) {
                    this.ResponseBox.Text = "以下为模拟法庭调查问题：\n" + answer;
                } else {
                    this.ResponseBox.Text = "模型返回空白结果，请检查输入内容";
                }
            } catch (Exception ex) {
                // Failures only pop up a message and leave the response box unchanged.
                MessageBox.Show($"发生错误：{ex.Message}");
            }
        }
    }
}
