/*
 * Implements a tool that types text at the Word application's current selection. Execute can start
 * a new paragraph first, then types the text through the Selection, and returns the inserted text
 * in its success message. It works on app.Selection rather than on the doc argument, and unlike
 * the other writing tools it does not call DocumentAgent.FocusOnRange.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    public class InsertAtCursorTool : IAgentTool
    {
        public string Name => "insert_at_cursor";
        public string Description => "insert_at_cursor(text, new_paragraph) — 在文档当前光标位置或选中处插入文本。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => false;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["text"] = new JObject { ["type"] = "string", ["description"] = "要插入的文本" },
                ["new_paragraph"] = new JObject { ["type"] = "boolean", ["description"] = "是否在新段落插入，默认 true" }
            },
            ["required"] = new JArray("text")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            string text = parameters["text"]?.ToString() ?? "";
            // new_paragraph defaults to true, so a call that gives only text starts a new
            // paragraph at the cursor.
            bool newParagraph = parameters["new_paragraph"]?.Value<bool>() ?? true;

            if (string.IsNullOrEmpty(text))
                return "[错误] 插入文本不能为空。";

            try
            {
                var cursor = app.Selection;
                if (newParagraph)
                {
                    // TypeParagraph puts a paragraph mark at the selection before the text, so the
                    // text begins on a fresh paragraph.
                    cursor.TypeParagraph();
                }
                cursor.TypeText(text);
                return $"已在光标位置插入文本。\n{text}";
            }
            catch (Exception ex)
            {
                return $"[错误] 插入文本失败: {ex.Message}";
            }
        }
    }
}
