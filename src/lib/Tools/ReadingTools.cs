/*
 * Read-only agent tools that let a model inspect the open Word document: keyword search, an
 * overview, the current selection, paragraph ranges, 50-paragraph chunks and a map of 10-paragraph
 * blocks. Each class gives a name, a description, a JSON parameter schema and an Execute method.
 * Execute reads its arguments from a JObject, queries the Word Document or Application through
 * interop, and returns plain text; input the code checks as invalid comes back as a text message.
 * Paragraph numbers are 1-based like Word's Paragraphs collection, so numbers reported by one tool
 * can be passed to read_paragraphs or read_large_chunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    /// <summary>
    /// 按关键词搜索文本，返回所在段落编号及上下文预览。
    /// </summary>
    public class SearchTextTool : IAgentTool
    {
        public string Name => "search_text";
        public string Description => "search_text(keyword) — 搜索文本，返回所在段落编号及上下文预览。";

        public bool IsWriteOperation => false;
        /// <summary>
        /// Concurrency safety is derived from the write flag, so every tool here reports true.
        /// </summary>
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["keyword"] = new JObject { ["type"] = "string", ["description"] = "要搜索的关键词" }
            },
            ["required"] = new JArray("keyword")
        };

        /// <summary>
        /// Runs Word's Find over the whole document and reports up to 10 hits, each with the
        /// 1-based number and first 50 characters of its paragraph. Several hits in one paragraph
        /// each add their own line.
        /// </summary>
        public string Execute(JObject parameters, Document doc, Application app)
        {
            // A missing or empty keyword returns an error before Word is touched.
            string keyword = parameters["keyword"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(keyword))
                return "[错误] 关键词不能为空。";

            Range range = doc.Range();
            range.Find.ClearFormatting();
            range.Find.Text = keyword;
            range.Find.Forward = true;
            // wdFindStop keeps Find from wrapping back to the start, so the loop ends after the
            // last hit.
            range.Find.Wrap = WdFindWrap.wdFindStop;

            var results = new List<string>();
            // docEnd is captured up front because each successful Execute shrinks range to the
            // found text.
            int docEnd = range.End;
            while (range.Find.Execute())
            {
                if (range.Start >= docEnd) break;

                Paragraph para = range.Paragraphs[1];
                // Strips the paragraph mark and the '\x07' mark Word puts at the end of table
                // cells.
                string paraText = para.Range.Text.TrimEnd('\r', '\x07');
                string preview = paraText.Length > 50 ? paraText.Substring(0, 50) + "..." : paraText;

                // Numbers the paragraph by counting those that start before it: a hit in the third
                // paragraph steps past paragraphs 1 and 2 and yields 3. This walks the collection
                // once per hit.
                int index = 1;
                foreach (Paragraph p in doc.Paragraphs)
                {
                    if (p.Range.Start >= para.Range.Start) break;
                    index++;
                }
                results.Add($"段落 {index}: {preview}");
                // Moves the search range to run from just after the hit to the document end, so
                // the next Execute continues forward instead of finding the same text again.
                range.SetRange(range.End, docEnd);
                if (results.Count >= 10) break;
            }

            if (results.Count == 0)
                return "未找到关键词：" + keyword;
            return "关键词 \"" + keyword + "\" 出现在：\n" + string.Join("\n", results);
        }
    }

    /// <summary>
    /// 获取文档总字数、段落数及前2段预览。
    /// </summary>
    public class GetDocOverviewTool : IAgentTool
    {
        public string Name => "get_doc_overview";
        public string Description => "get_doc_overview() — 获取文档总字数、段落数及前2段预览。";

        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject(),
            ["required"] = new JArray()
        };

        public string Execute(JObject parameters, Document doc, Application app)
        {
            // Reports the paragraph count, Word's word statistic and the full text of the first
            // one or two paragraphs.
            int totalParagraphs = doc.Paragraphs.Count;
            string preview = "";
            for (int i = 1; i <= Math.Min(2, totalParagraphs); i++)
            {
                string pText = doc.Paragraphs[i].Range.Text?.TrimEnd('\r', '\x07') ?? "";
                preview += $"段落{i}: {pText}\n";
            }

            int totalWords = 0;
            // If Word cannot compute the statistic, the word count shows 0 and the call still
            // succeeds.
            try { totalWords = doc.Range().ComputeStatistics(WdStatistic.wdStatisticWords); } catch { totalWords = 0; }

            return $"文档共 {totalParagraphs} 段，约 {totalWords} 词。前两段预览：\n{preview}";
        }
    }

    /// <summary>
    /// 获取用户当前选中的文本。
    /// </summary>
    public class GetSelectionTool : IAgentTool
    {
        public string Name => "get_selection";
        public string Description => "get_selection() — 获取用户当前在文档中选中的文本。";

        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject(),
            ["required"] = new JArray()
        };

        public string Execute(JObject parameters, Document doc, Application app)
        {
            // An insertion point, a null text or a whitespace-only selection all produce the
            // no-selection message.
            string selectedText = app.Selection.Text?.TrimEnd('\r', '\x07');
            if (string.IsNullOrWhiteSpace(selectedText))
                return "当前没有选中任何文本，光标仅处于插入点状态。";
            return "当前选中的文本是：\n" + selectedText;
        }
    }

    /// <summary>
    /// 读取指定编号范围的段落，通过单次 Range 批量读取文本。
    /// </summary>
    public class ReadParagraphsTool : IAgentTool
    {
        public string Name => "read_paragraphs";
        public string Description => "read_paragraphs(start, end) — 读取指定编号范围的段落文本。适合精确定位少量段落。对于大批量读取，请优先使用 read_large_chunk。";

        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["start"] = new JObject { ["type"] = "integer", ["description"] = "起始段落编号（从1开始）" },
                ["end"]   = new JObject { ["type"] = "integer", ["description"] = "结束段落编号" }
            },
            ["required"] = new JArray("start", "end")
        };

        public string Execute(JObject parameters, Document doc, Application app)
        {
            // Missing arguments default to paragraphs 1 to 5. end is clamped to the paragraph
            // count, but a start beyond it returns an error.
            int start = parameters["start"]?.Value<int>() ?? 1;
            int end = parameters["end"]?.Value<int>() ?? 5;
            int total = doc.Paragraphs.Count;
            if (start > total) return $"[错误] 起始段落 {start} 超过了文档总段落数 {total}。";
            end = Math.Min(end, total);

            Range startRange = doc.Paragraphs[start].Range;
            Range endRange = doc.Paragraphs[end].Range;
            object rangeStart = startRange.Start;
            object rangeEnd = endRange.End;
            // One Range.Text call over the whole span replaces a call per paragraph. The text is
            // then split on '\r', and piece i is numbered start + i.
            string bulkText = doc.Range(ref rangeStart, ref rangeEnd).Text ?? "";

            var sb = new StringBuilder();
            string[] paras = bulkText.Split('\r');
            // The start + i <= end bound drops the empty piece after the final '\r'. Empty
            // paragraphs are left out of the output but still use up their number.
            for (int i = 0; i < paras.Length && start + i <= end; i++)
            {
                string pText = paras[i].TrimEnd('\x07', '\r');
                if (!string.IsNullOrEmpty(pText))
                    sb.AppendLine($"[段落 {start + i}] {pText}");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// 从指定段落开始一次性读取最多50段内容，并提示下一次读取的起始段落。
    /// </summary>
    public class ReadLargeChunkTool : IAgentTool
    {
        public string Name => "read_large_chunk";
        public string Description => "read_large_chunk(start_paragraph) — 从指定段落开始，一次性读取尽可能多的内容（通常50段，支持10000+字），适合快速理解整篇文档。强烈推荐优先使用此工具。";

        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 15000;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["start_paragraph"] = new JObject { ["type"] = "integer", ["description"] = "起始段落编号（从1开始）" }
            },
            ["required"] = new JArray("start_paragraph")
        };

        public string Execute(JObject parameters, Document doc, Application app)
        {
            int start = parameters["start_paragraph"]?.Value<int>() ?? 1;
            int total = doc.Paragraphs.Count;
            if (start > total) return "[错误] 已读到文档末尾。";
            // start + 49 gives a window of 50 paragraphs inclusive; for example, start 51 with 120
            // in total reads 51-100.
            int end = Math.Min(start + 49, total);

            Range startRange = doc.Paragraphs[start].Range;
            Range endRange = doc.Paragraphs[end].Range;
            object rangeStart = startRange.Start;
            object rangeEnd = endRange.End;
            // Uses the same single-range read and '\r' split as read_paragraphs.
            string bulkText = doc.Range(ref rangeStart, ref rangeEnd).Text ?? "";

            var sb = new StringBuilder();
            string[] paras = bulkText.Split('\r');
            for (int i = 0; i < paras.Length && start + i <= end; i++)
            {
                string pText = paras[i].TrimEnd('\x07', '\r');
                if (!string.IsNullOrEmpty(pText))
                    sb.AppendLine($"[段落 {start + i}] {pText}");
            }

            // The footer gives the next start and the remaining count, e.g. 51-100 of 120 leaves
            // 20, with 101 as the next start. On the final window it marks the end of the document
            // instead.
            string suffix = end < total
                ? $"\n\n--- 本段落块已读取第 {start}-{end} 段，后面还有 {total - end} 段。下次调用 read_large_chunk(start_paragraph: {end + 1}) 继续阅读。 ---"
                : "\n\n--- 已到达文档末尾 ---";

            return sb.ToString() + suffix;
        }
    }

    /// <summary>
    /// 构建文档语义地图：每10段抽取首行摘要，覆盖全篇。
    /// 适合超长文档快速定位关键区域，然后再精读。
    /// </summary>
    public class BuildSemanticMapTool : IAgentTool
    {
        public string Name => "build_semantic_map";
        public string Description => "build_semantic_map() — 生成文档语义地图：每10段抽取首句摘要，覆盖全篇。适合超长文档（20+页）快速定位关键区域，然后再用 read_large_chunk 精读目标区域。";

        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 5000;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject(),
            ["required"] = new JArray()
        };

        public string Execute(JObject parameters, Document doc, Application app)
        {
            int total = doc.Paragraphs.Count;
            var sb = new StringBuilder();
            sb.AppendLine($"=== 文档语义地图（共 {total} 段）===");
            sb.AppendLine();

            // Walks the document in blocks of ten with the last block clamped, so 25 paragraphs
            // give 1-10, 11-20 and 21-25, each printed as one summary line.
            for (int i = 1; i <= total; i += 10)
            {
                int blockEnd = Math.Min(i + 9, total);
                object blockStartPos = doc.Paragraphs[i].Range.Start;
                object blockEndPos = doc.Paragraphs[blockEnd].Range.End;
                // The block text is split on line breaks with empty entries removed, so the
                // summary is the first non-empty paragraph in the block, not necessarily paragraph
                // i.
                string firstLine = (doc.Range(ref blockStartPos, ref blockEndPos).Text ?? "")
                    .TrimEnd('\r', '\x07')
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? "";
                
                // 截断到80字
                string summary = firstLine.Length > 80 ? firstLine.Substring(0, 80) + "..." : firstLine;
                // A block with no text, or whose first entry is only spaces, shows the
                // empty-paragraph placeholder.
                if (string.IsNullOrWhiteSpace(summary)) summary = "（空段落）";

                sb.AppendLine($"[{i}-{blockEnd}段] {summary}");
            }

            sb.AppendLine();
            sb.AppendLine("提示：使用 read_large_chunk(start_paragraph: N) 精读感兴趣的段落区域。");

            return sb.ToString();
        }
    }
}
