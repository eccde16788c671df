/*
 * Implements a whole-document find-and-replace tool that reports how many matches it replaced.
 * Execute sets up one Find on the full content for a wrap-around replace-all. It counts matches on
 * a second full-content range that stops at the document end. Only then does it run the single
 * replace-all and move focus to the start of the document. Exceptions from Word are caught and
 * returned as an error string.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    public class FindReplaceTool : IAgentTool
    {
        public string Name => "find_replace";
        public string Description => "find_replace(find_text, replace_text, match_case) — 全文查找替换，返回替换次数。适用于批量修改当事人名称、日期、金额等。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => false;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["find_text"] = new JObject { ["type"] = "string", ["description"] = "要查找的文本" },
                ["replace_text"] = new JObject { ["type"] = "string", ["description"] = "替换后的文本" },
                ["match_case"] = new JObject { ["type"] = "boolean", ["description"] = "是否区分大小写，默认 false" }
            },
            ["required"] = new JArray("find_text", "replace_text")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            var findText = parameters["find_text"]?.ToString() ?? "";
            var replaceText = parameters["replace_text"]?.ToString() ?? "";
            // match_case defaults to false, so matching ignores case unless the caller asks
            // otherwise.
            var matchCase = parameters["match_case"]?.Value<bool>() ?? false;

            // An empty find text is rejected before any Word call is made.
            if (string.IsNullOrEmpty(findText))
                return "[错误] 查找文本不能为空。";

            try
            {
                // This range holds the replace settings; MatchWholeWord is forced off, so the text
                // also matches inside longer words.
                var range = doc.Range();
                range.Find.ClearFormatting();
                range.Find.Text = findText;
                range.Find.Replacement.ClearFormatting();
                range.Find.Replacement.Text = replaceText;
                range.Find.MatchCase = matchCase;
                range.Find.MatchWholeWord = false;
                range.Find.Forward = true;
                range.Find.Wrap = Word.WdFindWrap.wdFindContinue;

                int count = 0;
                // Count occurrences of the find text before replacing, stopping at the document end
                var countRange = doc.Range();
                countRange.Find.ClearFormatting();
                countRange.Find.Text = findText;
                countRange.Find.MatchCase = matchCase;
                countRange.Find.Forward = true;
                countRange.Find.Wrap = Word.WdFindWrap.wdFindStop;
                // Each successful Execute moves countRange onto the match just found, so the next
                // call continues after it. wdFindStop ends the loop at the document end instead of
                // wrapping around forever. For "ab" in "ab ab ab" the loop runs three times and
                // count is 3.
                while (countRange.Find.Execute())
                {
                    count++;
                }

                // One Execute with the Find settings set above. A second replace-all would replace
                // again inside replacements that contain the find text.
                range.Find.Execute(Replace: Word.WdReplace.wdReplaceAll);

                // Focus goes to the empty range at position 0, the start of the document, because
                // the replacements may be spread over the whole text.
                DocumentAgent.FocusOnRange(doc.Range(0, 0), app);
                return $"全文替换完成：将「{findText}」替换为「{replaceText}」，共替换 {count} 处。";
            }
            catch (Exception ex)
            {
                return $"[错误] 查找替换失败: {ex.Message}";
            }
        }
    }
}
