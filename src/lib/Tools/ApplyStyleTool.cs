/*
 * Implements an agent tool that sets a named Word style on one paragraph. Execute fills in a
 * missing index with 1 and a missing style name with "正文", and rejects indexes out of range. It
 * applies the style by name and then focuses the view on the paragraph. Any exception from
 * applying or focusing becomes an error message about the style name.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    public class ApplyStyleTool : IAgentTool
    {
        public string Name => "apply_style";
        public string Description => "apply_style(paragraph_index, style_name) — 为指定段落设置样式 (如 \"标题 1\", \"标题 2\", \"正文\")。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["paragraph_index"] = new JObject { ["type"] = "integer", ["description"] = "段落编号" },
                ["style_name"] = new JObject { ["type"] = "string", ["description"] = "样式名称" }
            },
            ["required"] = new JArray("paragraph_index", "style_name")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            int paraIndex = parameters["paragraph_index"]?.Value<int>() ?? 1;
            var styleName = parameters["style_name"]?.ToString() ?? "正文";
            if (paraIndex < 1 || paraIndex > doc.Paragraphs.Count) return "[错误] 段落索引越界。";

            try
            {
                // set_Style takes its argument by ref as an object, so the name is first boxed
                // into a local; a name Word cannot apply throws into the catch below.
                object style = styleName;
                doc.Paragraphs[paraIndex].set_Style(ref style);
                DocumentAgent.FocusOnRange(doc.Paragraphs[paraIndex].Range, app);
                return $"已将段落 {paraIndex} 设为 {styleName} 样式。";
            }
            catch
            {
                return $"[错误] 无法应用样式 '{styleName}'，请确保样式名称（如'标题 1', '正文'）在当前 Word 中存在。";
            }
        }
    }
}
