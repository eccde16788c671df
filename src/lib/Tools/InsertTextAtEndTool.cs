/*
 * Implements a tool that appends one paragraph of text at the end of the document. Execute rejects
 * empty text, adds a new paragraph at the end, writes the text into that last paragraph and
 * focuses the view on it. Word errors are not caught here and pass on to the caller.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    public class InsertTextAtEndTool : IAgentTool
    {
        public string Name => "insert_text_at_end";
        public string Description => "insert_text_at_end(text) — 在文档末尾写入最终精炼内容。仅用于输出最终的润色/生成结果，严禁写入分析过程、思考步骤或中间推理。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["text"] = new JObject { ["type"] = "string", ["description"] = "要插入的文本" }
            },
            ["required"] = new JArray("text")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            var textStr = parameters["text"]?.ToString() ?? "";

            // Validate input to prevent empty paragraphs
            if (string.IsNullOrEmpty(textStr))
            {
                return "[错误] 插入文本不能为空。";
            }

            // Add a new paragraph before the document's final paragraph mark
            int endPos = doc.Content.End - 1;
            // Inserting a paragraph mark at the final position creates a new, empty last
            // paragraph, which the next line picks up through the paragraph count.
            doc.Range(endPos, endPos).InsertParagraphAfter();
            var newParaRange = doc.Paragraphs[doc.Paragraphs.Count].Range;
            // The new last paragraph is empty, so assigning Text adds textStr without overwriting
            // earlier content.
            newParaRange.Text = textStr;
            DocumentAgent.FocusOnRange(newParaRange, app);
            return "成功在文档末尾插入文本。";
        }
    }
}
