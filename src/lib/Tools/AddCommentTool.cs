/*
 * Implements an agent tool that puts a Word comment on a paragraph once a given piece of text is
 * found in it. Execute reads the JSON arguments and checks the paragraph index and the search
 * text. It then runs a literal, case-insensitive Find on that paragraph's range. On a match it
 * adds the comment and moves the view there through DocumentAgent.FocusOnRange. Bad input or no
 * match comes back as a bracketed error string, not an exception.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    public class AddCommentTool : IAgentTool
    {
        public string Name => "add_comment";
        public string Description => "add_comment(paragraph_index, text_to_comment, comment) — 对某段落的指定文本添加批注。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["paragraph_index"] = new JObject { ["type"] = "integer", ["description"] = "段落编号" },
                ["text_to_comment"] = new JObject { ["type"] = "string", ["description"] = "段落中需要批注的原文" },
                ["comment"] = new JObject { ["type"] = "string", ["description"] = "批注内容" }
            },
            ["required"] = new JArray("paragraph_index", "text_to_comment", "comment")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            // A missing paragraph_index falls back to 1, so the first paragraph is used rather
            // than reporting an error.
            int paraIndex = parameters["paragraph_index"]?.Value<int>() ?? 1;
            var textToComment = parameters["text_to_comment"]?.ToString() ?? "";
            var comment = parameters["comment"]?.ToString() ?? "";

            // Indexes are 1-based like Word's Paragraphs collection, so 0 or a value above the
            // count returns an error before the document is touched.
            if (paraIndex < 1 || paraIndex > doc.Paragraphs.Count) return "[错误] 段落越界。";
            if (string.IsNullOrEmpty(textToComment)) return "[错误] text_to_comment 不能为空。";

            var paraRange = doc.Paragraphs[paraIndex].Range;
            var find = paraRange.Find;
            find.ClearFormatting();
            find.Text = textToComment;
            find.MatchCase = false;
            find.MatchWildcards = false;
            find.Forward = true;
            // wdFindStop keeps the search inside the paragraph's range instead of wrapping on into
            // the rest of the document.
            find.Wrap = Word.WdFindWrap.wdFindStop;

            bool found = find.Execute();

            if (!found)
            {
                return $"[错误] 在段落 {paraIndex} 中未找到原文「{textToComment}」。请检查 text_to_comment 是否与原文完全一致。";
            }

            // A successful Find.Execute moves paraRange onto the matched text, so the comment is
            // anchored to that text rather than to the whole paragraph.
            doc.Comments.Add(paraRange, comment);
            DocumentAgent.FocusOnRange(paraRange, app);
            return $"批注添加成功：段落 {paraIndex} 的「{textToComment}」已添加批注。";
        }
    }
}
