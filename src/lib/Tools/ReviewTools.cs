/*
 * Provides five agent tools that let a language model review a contract open in Word through
 * interop. Two of them only read: extract_definitions scans the whole text with regular
 * expressions for defined terms, and check_cross_references checks clause references against
 * numbers taken from outline-level headings. Three of them edit: replace_exact_text replaces text
 * inside one paragraph, insert_clause_after inserts text after the section that follows a matched
 * heading, and highlight_risk highlights and comments up to 20 keyword matches. Each tool exposes
 * a name, a description, a JSON parameter schema and an Execute method that returns a text reply,
 * and most bad input comes back as a reply starting with [错误] rather than an exception. The edit
 * tools finish by passing the changed range to DocumentAgent.FocusOnRange.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Word = Microsoft.Office.Interop.Word;

namespace WordOllama.lib.Tools
{
    // ═══════════════════════════════════════════════════════════════
    //   1. extract_definitions — 提取术语定义对照表
    // ═══════════════════════════════════════════════════════════════

    public class ExtractDefinitionsTool : IAgentTool
    {
        public string Name => "extract_definitions";
        public string Description => "extract_definitions() — 提取文档中所有术语定义（如\"甲方\"、\"保密信息\"等），返回术语对照表。用于后续检查术语是否统一。";
        public bool IsWriteOperation => false;
        /// <summary>
        /// Derived from IsWriteOperation, so the three read-only tools report true and the editing
        /// tools report false.
        /// </summary>
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars { get; } = 0;

        /// <summary>
        /// An object schema with no properties and an empty required list, so the tool takes no
        /// arguments; a new JObject is built on each read.
        /// </summary>
        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject(),
            ["required"] = new JArray()
        };

        /// <summary>
        /// Reads the text once, runs the five Chinese patterns and then the three English ones,
        /// keeps the first capture found for each term with a short surrounding excerpt, and
        /// replies with the terms as indented JSON sorted by key; parameters and app are not read.
        /// </summary>
        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            // With both bounds missing the range spans the main story; a null Text becomes an
            // empty string, which leads to the "no definitions" reply.
            string fullText = doc.Range(Type.Missing, Type.Missing).Text ?? "";

            // 识别模式：
            // ① 「甲方」（以下简称"甲方"）
            // ② 甲方是指……/甲方指……/甲方即指……
            // ③ 「保密信息」是指……/「保密信息」指……
            // ④ 本合同中「XXX」指……（书名号/引号/中文引号均可能）
            // ⑤ 定义：XXX 指……

            var titleRegex = new System.Text.RegularExpressions.Regex(
                @"(?:甲方|乙方|丙方|发包人|承包人|委托人|受托人|买方|卖方|出租人|承租人|许可人|被许可人|投资人|融资方|[\u4e00-\u9fa5]{2,20}(?:公司|单位|机构|组织|中心|集团))" +
                @"(?:（[^）]*?）|\([^)]*?\))?" + // 括号境外等附加信息
                @"[，,]?\s*" +
                @"(?:以下[简统]?称[为是]?)\s*[""'《](.+?)[""'》”]",
                System.Text.RegularExpressions.RegexOptions.Multiline);

            // 模式②: "XXX"是指/指/即指……
            var eqRegex = new System.Text.RegularExpressions.Regex(
                @"以下[简统]?称[为是]?\s*[""「'《](.+?)[""」'》”]",
                System.Text.RegularExpressions.RegexOptions.Multiline);

            // 模式③: 「术语」是指/指/即为
            var termDefRegex = new System.Text.RegularExpressions.Regex(
                @"[「""'\u300A](.+?)[」""'\u300B\u201d][，,]?\s*(?:是指|指的是|即指|是[指谓])",
                System.Text.RegularExpressions.RegexOptions.Multiline);

            // 模式④: 本合同中"XXX"
            var inContractRegex = new System.Text.RegularExpressions.Regex(
                @"本(?:合同|协议|文件|契约)(?:中|项下|里)?(?:的)?\s*[\u300C""'\u300A](.+?)[\u300D""'\u300B\u201d]",
                System.Text.RegularExpressions.RegexOptions.Multiline);

            // 模式⑤: 定义：XXX
            var defColonRegex = new System.Text.RegularExpressions.Regex(
                @"(?:定义|释义)[：:]\s*[「""'\u300A]?(.+?)[」""'\u300B""]?\s*(?:是指|指的是|系指|应[理具]解为)",
                System.Text.RegularExpressions.RegexOptions.Multiline);

            // List order decides priority: a term captured by an earlier pattern keeps that
            // pattern's excerpt, because later hits on the same key are skipped.
            var regexes = new List<System.Text.RegularExpressions.Regex>
            {
                titleRegex, eqRegex, termDefRegex, inContractRegex, defColonRegex
            };

            // Keys use the default ordinal comparer, so English terms differing only in case are
            // kept as separate entries.
            var definitions = new Dictionary<string, string>();

            foreach (var regex in regexes)
            {
                // An exception from one pattern is swallowed so the remaining patterns still run;
                // terms collected before the failure stay in the dictionary.
                try
                {
                    foreach (System.Text.RegularExpressions.Match m in regex.Matches(fullText))
                    {
                        // Every pattern here has exactly one capturing group, so the term is group
                        // 1; the whole-match fallback applies only to a pattern without a group.
                        string term = m.Groups.Count > 1 ? m.Groups[1].Value.Trim() : m.Value.Trim();
                        // Empty captures and captures over 50 characters are dropped.
                        if (string.IsNullOrEmpty(term) || term.Length > 50) continue;
                        // Duplicates are ignored across all patterns, so the first hit in list
                        // order, then in text order, wins.
                        if (definitions.ContainsKey(term)) continue;

                        // 提取定义上下文（前后各 20 字符）
                        int ctxStart = Math.Max(0, m.Index - 20);
                        // The window starts up to 20 characters before the match and ends 40
                        // characters past the match length from that start; at index 100 with
                        // length 10 it spans 80–130, i.e. 20 on each side, but at index 5 it spans
                        // 0–50, giving 35 characters after.
                        int ctxEnd = Math.Min(fullText.Length, ctxStart + m.Length + 40);
                        // Word stores paragraph ends as \r, so line breaks are flattened to spaces
                        // to keep each excerpt on one JSON line.
                        string context = fullText.Substring(ctxStart, ctxEnd - ctxStart)
                            .Replace("\r", " ").Replace("\n", " ").Trim();

                        definitions[term] = context;
                    }
                }
                catch { }
            }

            // 英文术语提取
            var engRegexes = new List<System.Text.RegularExpressions.Regex>
            {
                new System.Text.RegularExpressions.Regex(@"""([^""]{2,50})""\s*\((?:the\s+)?[\""]?[A-Z][^\""]{0,30}[\""]?\)",
                    System.Text.RegularExpressions.RegexOptions.Multiline),
                new System.Text.RegularExpressions.Regex(@"""([^""]{2,50})""\s*(?:means|refers to|shall mean|shall have the meaning)",
                    System.Text.RegularExpressions.RegexOptions.Multiline),
                new System.Text.RegularExpressions.Regex(@"(?:the\s+)?[\""]([^\""]{2,50})[\""]\s*(?:means|refers to|shall mean)",
                    System.Text.RegularExpressions.RegexOptions.Multiline)
            };

            // Same loop for the three English patterns: quoted terms followed by a parenthesised
            // capitalised label or by "means"/"refers to"/"shall mean"; any key already found by a
            // Chinese pattern is kept as is.
            foreach (var regex in engRegexes)
            {
                try
                {
                    foreach (System.Text.RegularExpressions.Match m in regex.Matches(fullText))
                    {
                        string term = m.Groups.Count > 1 ? m.Groups[1].Value.Trim() : m.Value.Trim();
                        if (string.IsNullOrEmpty(term) || term.Length > 50) continue;
                        if (definitions.ContainsKey(term)) continue;

                        int ctxStart = Math.Max(0, m.Index - 20);
                        int ctxEnd = Math.Min(fullText.Length, ctxStart + m.Length + 40);
                        string context = fullText.Substring(ctxStart, ctxEnd - ctxStart)
                            .Replace("\r", " ").Replace("\n", " ").Trim();

                        definitions[term] = context;
                    }
                }
                catch { }
            }

            // With no terms the reply is plain text rather than an empty JSON object.
            if (definitions.Count == 0)
                return "未检测到术语定义。文档可能未包含\"以下简称\"或定义条款。";

            // Keys are sorted with the default string comparer before being copied into the JSON
            // object.
            var termTable = new JObject();
            foreach (var kv in definitions.OrderBy(x => x.Key))
                termTable[kv.Key] = kv.Value;

            // The reply carries the count, the table and an instruction asking the model to keep
            // the table for later consistency checks.
            return $"提取到 {definitions.Count} 个术语定义：\n{termTable.ToString(Newtonsoft.Json.Formatting.Indented)}\n\n请将此术语表加入你的短期记忆，后续审查时检查术语是否统一使用。";
        }
    }


    // ═══════════════════════════════════════════════════════════════
    //   2. check_cross_references — 交叉引用一致性检查
    // ═══════════════════════════════════════════════════════════════

    public class CheckCrossReferencesTool : IAgentTool
    {
        public string Name => "check_cross_references";
        public string Description => "check_cross_references() — 检查文档中所有条款交叉引用（如\"第5.2条\"）是否指向实际存在的条款，找出\"死链接\"。";
        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars { get; } = 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject(),
            ["required"] = new JArray()
        };

        /// <summary>
        /// First pass collects clause numbers from heading paragraphs, second pass scans every
        /// paragraph for references; a reference is reported only if no collected number equals it,
        /// contains it as a parent or sits under it.
        /// </summary>
        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            // 第一步：收集所有现有条款编号（通过大纲级别）
            var existingClauses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Taken once; the tool does not edit, so both passes see the same paragraph count.
            int total = doc.Paragraphs.Count;

            for (int i = 1; i <= total; i++)
            {
                // Word's Paragraphs collection is 1-based, hence the loop from 1 to total
                // inclusive.
                Word.Paragraph para = doc.Paragraphs[i];
                try
                {
                    // Body text has outline level 10 (wdOutlineLevelBodyText), so only paragraphs
                    // with heading levels 1–9 contribute numbers.
                    int level = (int)para.OutlineLevel;
                    if (level >= 1 && level <= 9) // 1=H1, 9=H9
                    {
                        // Strips the paragraph mark, the table cell end marker \x07 and manual
                        // line breaks \v; numbers from Word's automatic list numbering are not
                        // part of Range.Text, so only typed numbers are seen.
                        string text = para.Range.Text?.TrimEnd('\r', '\x07', '\v') ?? "";
                        // Accepts a leading number followed by ".", "、" or whitespace, or
                        // 第N条/款/项/节; "3.1 保密" yields "3.1", while "3.1保密" backtracks to "3"
                        // because the dot after 3 satisfies the separator.
                        var m = System.Text.RegularExpressions.Regex.Match(text,
                            @"^(?:(\d+(?:\.\d+)*)[\.、\s]|第(\d+(?:\.\d+)*)\s*[条款项节])");
                        if (m.Success)
                        {
                            // Exactly one alternative matched, so whichever group succeeded holds
                            // the number.
                            string clauseNumber = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                            existingClauses.Add(clauseNumber);
                        }
                    }
                }
                catch { }
            }

            // 第二步：在各段落中搜索交叉引用
            var crossRefPatterns = new[]
            {
                new { Pattern = @"第\s*(\d+(?:\.\d+)*)\s*[条款项节]", Type = 0 },
                new { Pattern = @"(?:Section|Clause|Article|Paragraph)\s+(\d+(?:\.\d+)*)", Type = 0 },
            };

            var brokenRefs = new List<string>();

            for (int i = 1; i <= total; i++)
            {
                // The text still ends with its paragraph mark; the patterns do not reach it, so no
                // trimming is needed here.
                string text = doc.Paragraphs[i].Range.Text ?? "";

                foreach (var refPattern in crossRefPatterns)
                {
                    try
                    {
                        // IgnoreCase lets the English pattern match "section" or "CLAUSE" as well.
                        foreach (System.Text.RegularExpressions.Match m in
                            System.Text.RegularExpressions.Regex.Matches(text, refPattern.Pattern,
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            string refNum = m.Groups[1].Value;
                            if (string.IsNullOrEmpty(refNum)) continue;

                            // An exact hit is accepted at once; only misses go through the looser
                            // parent/child test.
                            if (!existingClauses.Contains(refNum))
                            {
                                // 检查是否是子条款引用（如引用"5"但存在"5.2"）
                                bool isSubRef = existingClauses.Any(n =>
                                    n == refNum || n.StartsWith(refNum + ".") || refNum.StartsWith(n + "."));

                                // A reference to "5" passes when "5.2" exists, and "5.2.1" passes
                                // when "5.2" exists, but "5" does not pass on "50" alone because
                                // the test requires a dot after the prefix.
                                if (!isSubRef)
                                {
                                    // Trailing marks are removed and the excerpt is cut to 60
                                    // characters plus "..." for the report.
                                    string refText = text.TrimEnd('\r', '\x07').Trim();
                                    if (refText.Length > 60) refText = refText.Substring(0, 60) + "...";
                                    // One entry is added per reference match, so a paragraph
                                    // citing the same missing number twice is listed twice; the
                                    // paragraph number uses the same 1-based index that
                                    // replace_exact_text takes.
                                    brokenRefs.Add($"段落{i} 引用了「第{refNum}条/款」，但文档中未找到该编号（原文: {refText}）");
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Numbers are listed in string order, so "10" appears before "2".
            if (brokenRefs.Count == 0)
                return $"交叉引用检查通过！共检测到 {existingClauses.Count} 个有效条款编号，所有引用均有效。\n已识别的条款编号: {string.Join(", ", existingClauses.OrderBy(x => x))}";
            else
                return $"发现 {brokenRefs.Count} 个引用错误：\n" +
                    string.Join("\n", brokenRefs.Select((e, idx) => $"  {idx + 1}. {e}")) +
                    $"\n\n建议：请在以上位置添加批注，提示对方律师检查引用是否正确。";
        }
    }


    // ═══════════════════════════════════════════════════════════════
    //   3. replace_exact_text — 精准文字替换（段落内）
    // ═══════════════════════════════════════════════════════════════

    public class ReplaceExactTextTool : IAgentTool
    {
        public string Name => "replace_exact_text";
        public string Description => "replace_exact_text(paragraph_index, old_text, new_text) — 精准替换段落中的特定文字（如将\"30个工作日\"改为\"15个工作日\"），只标红改动部分。比 replace_paragraph 更精确。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars { get; } = 0;

        public JObject ParameterSchema
        {
            get
            {
                var schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = new JObject
                {
                    ["paragraph_index"] = new JObject { ["type"] = "integer", ["description"] = "段落编号" },
                    ["old_text"] = new JObject { ["type"] = "string", ["description"] = "要替换的原文（必须精确匹配）" },
                    ["new_text"] = new JObject { ["type"] = "string", ["description"] = "替换后的新文本" }
                };
                schema["required"] = new JArray { "paragraph_index", "old_text", "new_text" };
                return schema;
            }
        }

        /// <summary>
        /// Replaces the first case-insensitive occurrence of old_text inside one paragraph using
        /// Word's own Find and Replace, then focuses the edited area.
        /// </summary>
        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            // A missing paragraph_index falls back to 1.
            int index = parameters["paragraph_index"]?.Value<int>() ?? 1;
            string oldText = parameters["old_text"]?.ToString() ?? "";
            string newText = parameters["new_text"]?.ToString() ?? "";

            // Valid indexes are 1 to Paragraphs.Count, the same numbering used in
            // check_cross_references reports.
            if (index < 1 || index > doc.Paragraphs.Count)
                return $"[错误] 段落索引 {index} 越界（文档共 {doc.Paragraphs.Count} 段）。";

            // Only old_text must be non-empty; an empty new_text deletes the first match.
            if (string.IsNullOrEmpty(oldText))
                return "[错误] old_text 不能为空。";

            // 使用 Find 在段落范围内搜索并替换
            Word.Range parRange = doc.Paragraphs[index].Range;
            var findObj = parRange.Find;
            findObj.ClearFormatting();
            findObj.Text = oldText;
            // Case-insensitive only matters for Latin letters; Chinese text is compared as is.
            findObj.MatchCase = false;
            // Without wildcards characters like * and ? are literal, though Word still reads caret
            // codes such as ^p in the search text.
            findObj.MatchWildcards = false;
            findObj.Forward = true;
            findObj.Wrap = Word.WdFindWrap.wdFindStop;

            // Clearing replacement formatting stops formatting left on the Find object from an
            // earlier search being applied to the new text.
            findObj.Replacement.ClearFormatting();
            findObj.Replacement.Text = newText;

            // Only the first occurrence inside the paragraph is replaced.
            object replaceOne = Word.WdReplace.wdReplaceOne;
            object missing = Type.Missing;

            // Because Find was taken from the paragraph range and does not wrap, the search is
            // limited to that paragraph, and Execute returns false when nothing is replaced.
            bool found = findObj.Execute(
                ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref replaceOne,
                ref missing, ref missing, ref missing, ref missing);

            if (!found)
            {
                // On failure the range is unchanged, so this reads the paragraph's text for the
                // error reply, trimmed to 60 characters.
                string paraText = parRange.Text?.TrimEnd('\r', '\x07') ?? "";
                if (paraText.Length > 60) paraText = paraText.Substring(0, 60) + "...";
                return $"[错误] 在段落 {index} 中未找到 \"{oldText}\"。\n段落内容: {paraText}";
            }

            DocumentAgent.FocusOnRange(parRange, app);
            return $"精准替换完成：段落 {index} 中的 \"{oldText}\" → \"{newText}\"。";
        }
    }


    // ═══════════════════════════════════════════════════════════════
    //   4. insert_clause_after — 在指定条款后插入新条款
    // ═══════════════════════════════════════════════════════════════

    public class InsertClauseAfterTool : IAgentTool
    {
        public string Name => "insert_clause_after";
        public string Description => "insert_clause_after(target_heading, new_clause_text) — 在指定条款标题之后插入新条款。用于补充缺失条款（如在\"争议解决\"后插入\"可分割性\"条款）。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars { get; } = 0;

        public JObject ParameterSchema
        {
            get
            {
                var schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = new JObject
                {
                    ["target_heading"] = new JObject { ["type"] = "string", ["description"] = "目标标题（新条款将插入到此标题的条款之后）" },
                    ["new_clause_text"] = new JObject { ["type"] = "string", ["description"] = "新条款的完整文本（含标题）" }
                };
                schema["required"] = new JArray { "target_heading", "new_clause_text" };
                return schema;
            }
        }

        /// <summary>
        /// Finds the first occurrence of the heading text, walks forward to the next paragraph at
        /// the same or a higher outline level, and appends the clause to the paragraph just before
        /// it, or to the last paragraph if none follows.
        /// </summary>
        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            // The heading is trimmed before searching; the clause text is inserted exactly as
            // given.
            string targetHeading = parameters["target_heading"]?.ToString()?.Trim() ?? "";
            string newClause = parameters["new_clause_text"]?.ToString() ?? "";

            if (string.IsNullOrEmpty(targetHeading))
                return "[错误] target_heading 不能为空。";
            if (string.IsNullOrEmpty(newClause))
                return "[错误] new_clause_text 不能为空。";

            // 在文档中查找标题
            Word.Range searchRange = doc.Range();
            searchRange.Find.ClearFormatting();
            searchRange.Find.Text = targetHeading;
            searchRange.Find.Forward = true;
            // The search covers the whole document and matches any text, so if the heading wording
            // first appears in a body paragraph, that paragraph is used.
            searchRange.Find.MatchCase = false;

            object missing = Type.Missing;
            // On success Word redefines searchRange to the matched text, so its Start is where the
            // heading text begins.
            bool found = searchRange.Find.Execute(ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);

            if (!found)
                return $"[错误] 未找到标题 \"{targetHeading}\"。请使用 get_document_outline() 查看可用标题。";

            // 确定插入位置：找到标题所在段落
            int headingLevel = 10;
            // Level of the paragraph holding the match; if the call fails, 10 remains, which is
            // also the value for body text.
            try { headingLevel = (int)searchRange.Paragraphs[1].OutlineLevel; } catch { }

            // 找到同级下一个条款的起始位置（或文档末尾）
            int insertPos = 0;
            int totalParas = doc.Paragraphs.Count;
            for (int i = 1; i <= totalParas; i++)
            {
                Word.Paragraph nextPara = doc.Paragraphs[i];
                // Paragraphs starting at or before the match, including the matched one, are
                // skipped.
                if (nextPara.Range.Start > searchRange.Start)
                {
                    try
                    {
                        int nextLevel = (int)nextPara.OutlineLevel;
                        // With a level-2 heading at paragraph 5 and the next level-1 or level-2
                        // heading at paragraph 9, insertPos becomes 8; with level 10, the very
                        // next paragraph qualifies, so the clause goes right after the matched
                        // paragraph.
                        if (nextLevel >= 1 && nextLevel <= headingLevel)
                        {
                            insertPos = i - 1; // 在前一段之后插入
                            break;
                        }
                    }
                    catch { }
                }
            }

            // With no following heading of equal or higher level the clause is appended after the
            // document's last paragraph.
            if (insertPos == 0) insertPos = totalParas;

            // 插入新条款（在目标位置的末尾添加）
            int endPos = doc.Paragraphs[insertPos].Range.End - 1; // 不含段尾符
            Word.Range insertRange = doc.Range(endPos, endPos);
            // The leading return closes the existing paragraph and the paragraph's own mark ends the
            // new clause, so a clause with internal returns becomes several paragraphs.
            insertRange.InsertAfter("\r" + newClause);

            // InsertAfter expands insertRange to include the inserted text, so the focus covers
            // the new clause.
            DocumentAgent.FocusOnRange(insertRange, app);
            return $"成功在 \"{targetHeading}\" 条款之后插入新条款。";
        }
    }


    // ═══════════════════════════════════════════════════════════════
    //   5. highlight_risk — 高亮指定关键词
    // ═══════════════════════════════════════════════════════════════

    public class HighlightRiskTool : IAgentTool
    {
        public string Name => "highlight_risk";
        public string Description => "highlight_risk(keyword, color, reason) — 对文档中指定关键词进行颜色高亮（黄色=注意，红色=高危），并添加批注说明原因。";
        public bool IsWriteOperation => true;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars { get; } = 0;

        public JObject ParameterSchema
        {
            get
            {
                var schema = new JObject();
                schema["type"] = "object";
                schema["properties"] = new JObject
                {
                    ["keyword"] = new JObject { ["type"] = "string", ["description"] = "要高亮的关键词或短语" },
                    ["color"] = new JObject { ["type"] = "string", ["description"] = "高亮颜色: yellow（注意）, red（高危）, green（已确认）, light_blue（参考）" },
                    ["reason"] = new JObject { ["type"] = "string", ["description"] = "高亮原因说明（将作为批注添加）" }
                };
                schema["required"] = new JArray { "keyword", "color", "reason" };
                return schema;
            }
        }

        /// <summary>
        /// Collects up to 20 matches first, then highlights each one and, when a reason is given,
        /// attaches a comment to it.
        /// </summary>
        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            string keyword = parameters["keyword"]?.ToString()?.Trim() ?? "";
            // An unrecognised colour falls back to yellow, and the reply text below describes it
            // so.
            string colorName = parameters["color"]?.ToString()?.ToLower() ?? "yellow";
            // An empty reason skips comments and changes the reply ending.
            string reason = parameters["reason"]?.ToString() ?? "";

            if (string.IsNullOrEmpty(keyword)) return "[错误] keyword 不能为空。";

            Word.WdColorIndex color;
            switch (colorName)
            {
                case "yellow": color = Word.WdColorIndex.wdYellow; break;
                case "red": color = Word.WdColorIndex.wdRed; break;
                case "green": color = Word.WdColorIndex.wdBrightGreen; break;
                // "blue" is accepted as an alias for light_blue; both map to turquoise.
                case "light_blue": case "blue": color = Word.WdColorIndex.wdTurquoise; break;
                default: color = Word.WdColorIndex.wdYellow; break;
            }

            // 查找所有匹配
            int count = 0;
            Word.Range searchRange = doc.Range();
            searchRange.Find.ClearFormatting();
            searchRange.Find.Text = keyword;
            searchRange.Find.Forward = true;
            searchRange.Find.MatchCase = false;
            searchRange.Find.MatchWildcards = false;
            searchRange.Find.MatchWholeWord = false;
            searchRange.Find.Wrap = Word.WdFindWrap.wdFindStop;

            // Saved before the loop because each successful Execute shrinks searchRange to the
            // match, losing the original end.
            int searchEnd = searchRange.End;

            // 手动遍历所有匹配
            var highlightRanges = new List<Word.Range>();
            while (true)
            {
                bool found = searchRange.Find.Execute();
                if (!found) break;
                // Stops on a match at or past the saved end, or on an empty match that would not
                // advance the search.
                if (searchRange.Start >= searchEnd || searchRange.End <= searchRange.Start) break;
                // Stores a separate range because searchRange is moved on the next line.
                highlightRanges.Add(doc.Range(searchRange.Start, searchRange.End));
                // The next search starts at the end of this match, so overlapping occurrences are
                // not found: "aa" in "aaa" matches once.
                searchRange.SetRange(searchRange.End, searchEnd);
                count++;
                // count and highlightRanges.Count stay equal, and both stop at 20.
                if (count >= 20) break; // 防止过度高亮
            }

            // 应用高亮
            foreach (var r in highlightRanges)
            {
                r.HighlightColorIndex = color;

                if (!string.IsNullOrEmpty(reason))
                {
                    try
                    {
                        // Each match gets its own comment with the "[AI风险提示] " prefix; a failed
                        // comment is ignored and the highlight stays.
                        doc.Comments.Add(r, "[AI风险提示] " + reason);
                    }
                    catch { }
                }
            }

            if (count == 0)
                return $"[提示] 未在文档中找到 \"{keyword}\"。";

            if (highlightRanges.Count > 0)
                DocumentAgent.FocusOnRange(highlightRanges[0], app);

            // Built from the chosen colour rather than the name, so turquoise reads as 青色 and an
            // unknown name reads as yellow.
            string colorDesc = color == Word.WdColorIndex.wdYellow ? "黄色（注意）" : color == Word.WdColorIndex.wdRed ? "红色（高危）" : color == Word.WdColorIndex.wdBrightGreen ? "绿色（已确认）" : "青色（参考）";
            // The count is capped at 20, so the reply never reports more than 20 places even when
            // the keyword occurs more often.
            return $"已对文档中 {count} 处 \"{keyword}\" 进行{colorDesc}高亮" + (string.IsNullOrEmpty(reason) ? "。" : $"，并添加批注：\"{reason}\"。");
        }
    }
}
