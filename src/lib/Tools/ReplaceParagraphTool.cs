/*
 * Implements a tool that replaces the whole text of one paragraph chosen by its 1-based index.
 * Execute fills in a missing index with 1 and rejects indexes out of range with a message giving
 * the paragraph count. It then overwrites the paragraph's range and focuses the view on it. An
 * empty new_text is accepted and leaves an empty paragraph, and Word errors are not caught here.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    public class ReplaceParagraphTool : IAgentTool
    {
        public string Name => "replace_paragraph";
        public string Description => "replace_paragraph(paragraph_index, new_text) — 替换指定段落的全部内容（自动修订模式）。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["paragraph_index"] = new JObject { ["type"] = "integer", ["description"] = "段落编号" },
                ["new_text"] = new JObject { ["type"] = "string", ["description"] = "新的段落内容" }
            },
            ["required"] = new JArray("paragraph_index", "new_text")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            var paraIndex = parameters["paragraph_index"]?.Value<int>() ?? 1;
            var newText = parameters["new_text"]?.ToString() ?? "";

            if (paraIndex < 1 || paraIndex > doc.Paragraphs.Count)
            {
                return $"[错误] 段落索引 {paraIndex} 越界（文档共 {doc.Paragraphs.Count} 段）。";
            }

            var paraRange = doc.Paragraphs[paraIndex].Range;

            // The range includes the paragraph mark, so a "\r" is appended to keep the paragraph
            // from merging with the next one; the last paragraph keeps the document's final mark.
            paraRange.Text = newText + (paraRange.End == doc.Content.End ? "" : "\r");

            // After the assignment paraRange covers the newly written text, so the view is focused
            // on the new content.
            DocumentAgent.FocusOnRange(paraRange, app);
            return $"成功替换段落 {paraIndex} 的内容。";
        }
    }
}
