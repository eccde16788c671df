/*
 * Implements a read-only tool that lists the document's headings. Execute walks every paragraph by
 * its 1-based index and keeps those whose outline level is 1 through 9 and whose text is not
 * blank. It returns them as an indented JSON array of text, level and paragraph number, or a plain
 * message when none are found. A paragraph whose level cannot be read is skipped.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    public class GetDocumentOutlineTool : IAgentTool
    {
        public string Name => "get_document_outline";
        public string Description => "get_document_outline() — 获取文档大纲（所有标题及层级结构），用于快速了解合同框架、发现缺失条款。";
        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject(),
            ["required"] = new JArray()
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            var outline = new JArray();
            // The stored paragraph numbers are the same 1-based indexes that the paragraph_index
            // tools accept, so an outline entry can be passed straight to them.
            int count = doc.Paragraphs.Count;

            for (int i = 1; i <= count; i++)
            {
                var para = doc.Paragraphs[i];
                try
                {
                    int level = (int)para.OutlineLevel;
                    if (level >= 1 && level <= 9) // Only count actual heading levels (1-9), not body text
                    {
                        // Trailing paragraph marks, cell-end marks and manual line breaks are
                        // stripped, so only the visible heading text is returned and a heading
                        // made only of marks counts as blank.
                        var text = para.Range.Text?.TrimEnd('\r', '\a', '\v') ?? "";
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            outline.Add(new JObject { ["text"] = text, ["level"] = level, ["paragraph"] = i });
                        }
                    }
                }
                catch
                {
                    // OutlineLevel may throw on some paragraphs
                }
            }

            if (outline.Count == 0)
            {
                return "文档中未检测到任何标题（大纲级别），可能未使用标题样式。请检查文档格式。";
            }

            return $"文档大纲（共 {outline.Count} 个标题）：\n{outline.ToString(Newtonsoft.Json.Formatting.Indented)}";
        }
    }
}
