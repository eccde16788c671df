/*
 * Implements a read-only tool that returns a clause's text given part of its heading. Execute
 * finds the first case-insensitive occurrence of the query anywhere in the document. If that
 * paragraph is not a heading, it uses the nearest heading that starts at or before it. It then
 * gathers that start paragraph and every later non-blank paragraph until a heading of the same or
 * higher level. The start paragraph is marked with 【】 and everything is joined with newlines.
 */
using System;
using System.Collections.Generic;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    public class ReadClauseTool : IAgentTool
    {
        public string Name => "read_clause";
        public string Description => "read_clause(heading_title) — 通过条款标题精准读取其全部正文（如 read_clause(\"保密责任\")）。支持模糊匹配。";
        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["heading_title"] = new JObject { ["type"] = "string", ["description"] = "条款标题（支持部分匹配，如 \"保密\" 可匹配 \"第四条 保密责任\"）" }
            },
            ["required"] = new JArray("heading_title")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            // The query is trimmed, so surrounding spaces do not affect matching; input that is
            // only whitespace becomes empty and is rejected.
            var query = parameters["heading_title"]?.ToString()?.Trim() ?? "";

            if (string.IsNullOrEmpty(query))
                return "[错误] 标题不能为空。";

            // The search covers the whole document and takes the first match, which may be in body
            // text rather than a heading; the fallback below deals with that case.
            var range = doc.Range();
            range.Find.ClearFormatting();
            range.Find.Text = query;
            range.Find.Forward = true;
            range.Find.MatchCase = false;
            range.Find.MatchWildcards = false;

            bool found = range.Find.Execute();
            if (!found)
            {
                return $"[错误] 未找到包含 \"{query}\" 的标题。请使用 get_document_outline() 查看可用标题。";
            }

            // The clause starts at the paragraph holding the match, not at the match inside it.
            int startPos = range.Paragraphs[1].Range.Start;

            // Determine this heading's outline level
            int headingLevel = 0;
            var headingPara = range.Paragraphs[1];
            // When the level cannot be read it is set to 10, which the check below treats the same
            // as body text.
            try { headingLevel = (int)headingPara.OutlineLevel; } catch { headingLevel = 10; }

            if (headingLevel > 9 || headingLevel < 1)
            {
                // The found text is not a heading; find nearest heading before it
                int targetPos = range.Paragraphs[1].Range.Start;
                // If no heading precedes the match, level 9 is kept and startPos remains at the
                // match's paragraph.
                headingLevel = 9; // default
                // The scan runs from the last paragraph backwards and stops at the first heading
                // that starts at or before the match, which is the closest preceding heading.
                for (int j = doc.Paragraphs.Count; j >= 1; j--)
                {
                    try
                    {
                        var p = doc.Paragraphs[j];
                        if (p.Range.Start <= targetPos)
                        {
                            int lvl = (int)p.OutlineLevel;
                            if (lvl >= 1 && lvl <= 9)
                            {
                                headingLevel = lvl;
                                startPos = p.Range.Start;
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }

            // Collect paragraphs until the next heading of same or higher level
            var content = new List<string>();
            // collecting turns on at the first paragraph that starts at or after startPos, which
            // is either the heading or the match's own paragraph; that paragraph is added once in
            // 【】, even if it is blank.
            bool collecting = false;

            for (int i = 1; i <= doc.Paragraphs.Count; i++)
            {
                var para = doc.Paragraphs[i];
                int paraStart = para.Range.Start;

                if (!collecting)
                {
                    if (paraStart >= startPos)
                    {
                        collecting = true;
                        var hdrText = para.Range.Text?.TrimEnd('\r', '\a', '\v') ?? "";
                        content.Add($"【{hdrText}】");
                    }
                }
                else
                {
                    try
                    {
                        int lvl = (int)para.OutlineLevel;
                        // The paraStart > startPos test stops the start paragraph from ending the
                        // clause. From a level-2 heading, a level-3 heading is included, and the
                        // next level-1 or level-2 heading stops the loop. When no heading precedes
                        // a body-text match, headingLevel stays 9, so any heading ends the clause.
                        if (lvl >= 1 && lvl <= headingLevel && paraStart > startPos)
                            break; // Next heading at same or higher level
                    }
                    catch { }

                    var text = para.Range.Text?.TrimEnd('\r', '\a', '\v') ?? "";
                    if (!string.IsNullOrWhiteSpace(text))
                        content.Add(text);
                }
            }

            if (content.Count == 0)
                return "[错误] 定位到标题但未能提取内容。";

            return string.Join("\n", content);
        }
    }
}
