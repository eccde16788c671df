/*
 * Keeps the full thinking text in one string and turns the whole Markdown into a new FlowDocument
 * after every update, append or clear. A streamed chunk is therefore shown together with
 * everything that came before it.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Documents;
using WordOllama.lib;

namespace WordOllama.NewUI
{
    /// <summary>
    /// 思考过程面板：以 Markdown 渲染模型的思考文本
    /// </summary>
    public partial class ThinkPaneUI : UserControl
    {
        private readonly MarkdownToFlowDocumentConverter _converter = new MarkdownToFlowDocumentConverter();
        private string _content = string.Empty;

        public ThinkPaneUI()
        {
            InitializeComponent();
        }

        public void UpdateContent(string content)
        {
            _content = content ?? string.Empty;
            Render();
        }

        public void AppendContent(string content)
        {
            // A null chunk appends nothing, because string concatenation treats null as empty.
            // Each append converts the whole text again, so the cost grows with its length.
            _content += content;
            Render();
        }

        public void ClearContent()
        {
            UpdateContent(string.Empty);
        }

        public string GetContent()
        {
            return _content;
        }

        private void Render()
        {
            // The converter gives null for blank text, which leaves the viewer empty.
            ThinkViewer.Document = (FlowDocument)_converter.Convert(_content, typeof(FlowDocument), null, CultureInfo.CurrentCulture);
        }
    }
}
