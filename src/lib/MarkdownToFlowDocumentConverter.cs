/*
 * Turns a Markdown string into a WPF FlowDocument for one-way binding; the reverse direction is
 * refused. Convert builds a document with a fixed base font and spacing. ParseToDocument then
 * walks the text line by line and sends each line to a block parser, chosen by the order of its
 * checks: fence, header, blank, list, table, paragraph. Each block parser returns the index of the
 * next unconsumed line, so no line is read twice. Text inside headers, list items and paragraphs
 * goes through ParseInlines, which cuts it into code, bold, italic, image, link and plain runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WordOllama.lib
{
    /// <summary>
    /// WPF 值转换器，将 Markdown 文本解析为 FlowDocument（富文本渲染）。
    /// 支持功能：
    ///   段落、加粗、斜体、行内代码、图片、链接、标题、
    ///   无序列表、有序列表、代码块、表格。
    /// </summary>
    public class MarkdownToFlowDocumentConverter : IValueConverter
    {
        /// <summary>
        /// Returns null rather than an empty document when the bound value is not a string or holds
        /// only whitespace.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is string text) || string.IsNullOrWhiteSpace(text))
                return null;

            // Zero page padding and left alignment keep the text flush with its container, and the
            // font list lets WPF fall back from Segoe UI to Microsoft YaHei UI for glyphs the
            // first font lacks.
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(0),
                TextAlignment = TextAlignment.Left,
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                FontSize = 13
            };

            ParseToDocument(doc, text);
            return doc;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the Markdown-to-document direction exists, so a binding that writes back throws
            // here.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each branch either consumes one line itself or hands off to a parser that returns the
        /// next index. Every parser returns at least start + 1, so the loop always advances and
        /// ends.
        /// </summary>
        private void ParseToDocument(FlowDocument doc, string text)
        {
            // Splitting on '\n' alone leaves a '\r' at the end of each line for Windows line
            // endings. The regexes still match because '.' accepts it, and the Trim and
            // IsNullOrWhiteSpace checks discard it.
            string[] lines = text.Split('\n');
            int i = 0;

            while (i < lines.Length)
            {
                string line = lines[i];

                // 代码块 (``` 开头)
                if (line.TrimStart().StartsWith("```"))
                {
                    // The fence check runs before every other rule, so the whole fenced block is
                    // taken as code, including lines inside it that look like headers or lists.
                    i = ParseCodeBlock(doc, lines, i);
                    continue;
                }

                // 标题 (## 或 ### )
                var headerMatch = System.Text.RegularExpressions.Regex.Match(line, @"^(#{2,3})\s+(.+)$");
                // Only two or three hashes followed by whitespace form a header. "## A" gives
                // level 2 and "### A" gives level 3, while "# A" and "#### A" match no block rule
                // and become paragraph text.
                if (headerMatch.Success)
                {
                    int level = headerMatch.Groups[1].Value.Length;
                    string headerText = headerMatch.Groups[2].Value.Trim();
                    doc.Blocks.Add(CreateHeader(headerText, level));
                    i++;
                    continue;
                }

                // 空行
                if (string.IsNullOrWhiteSpace(line))
                {
                    // A blank line adds no block of its own; the gap between blocks comes from
                    // each paragraph's margin.
                    i++;
                    continue;
                }

                // 无序列表 (- 或 * 开头)
                var ulMatch = System.Text.RegularExpressions.Regex.Match(line, @"^[-*]\s+(.+)$");
                // The marker must sit at column 0, so an indented "  - x" becomes paragraph text.
                // "**bold**" fails here because its second character is not whitespace.
                if (ulMatch.Success)
                {
                    doc.Blocks.Add(CreateListItem(ulMatch.Groups[1].Value, "•"));
                    i++;
                    continue;
                }

                // 有序列表 (1. 开头)
                var olMatch = System.Text.RegularExpressions.Regex.Match(line, @"^(\d+)\.\s+(.+)$");
                if (olMatch.Success)
                {
                    // The number is copied as written, so "1. 1. 1." is not renumbered. Each item
                    // is its own Paragraph, not a WPF List.
                    doc.Blocks.Add(CreateListItem(olMatch.Groups[2].Value, olMatch.Groups[1].Value + "."));
                    i++;
                    continue;
                }

                // 表格行 (| 开头)
                if (line.TrimStart().StartsWith("|"))
                {
                    i = ParseTable(doc, lines, i);
                    continue;
                }

                // 普通段落
                i = ParseParagraph(doc, lines, i);
            }
        }

        /// <summary>
        /// Collects lines verbatim from after the opening fence up to the next line whose trimmed
        /// start is ```. Anything after the opening backticks, such as a language tag, is ignored,
        /// and an unclosed fence takes every remaining line. Example: fence at 3, code at 4-5 and
        /// closing fence at 6 returns 7.
        /// </summary>
        private int ParseCodeBlock(FlowDocument doc, string[] lines, int start)
        {
            var codeLines = new List<string>();
            int i = start + 1;

            while (i < lines.Length && !lines[i].TrimStart().StartsWith("```"))
            {
                codeLines.Add(lines[i]);
                i++;
            }
            if (i < lines.Length) i++; // 跳过结束标记

            // An empty fenced block adds no paragraph, although both fence lines are still
            // consumed.
            if (codeLines.Count > 0)
            {
                var para = new Paragraph
                {
                    Margin = new Thickness(0, 4, 0, 6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
                    FontFamily = new FontFamily("Consolas, Courier New"),
                    FontSize = 12
                };
                // All code lines go into one Run joined with '\n', keeping their indentation and
                // skipping inline parsing.
                para.Inlines.Add(new Run(string.Join("\n", codeLines)));
                doc.Blocks.Add(para);
            }

            return i;
        }

        /// <summary>
        /// Renders pipe rows as monospace text, not as a WPF Table. A '|' line that is last or
        /// followed by a blank line is handled by ParseParagraph instead.
        /// </summary>
        private int ParseTable(FlowDocument doc, string[] lines, int start)
        {
            if (start + 1 >= lines.Length || string.IsNullOrWhiteSpace(lines[start + 1]))
                return ParseParagraph(doc, lines, start);

            int headerRowIdx = start;
            int separatorIdx = start + 1;
            int rowStart = separatorIdx;

            // 检查是否是标题分隔行
            bool isSeparator = System.Text.RegularExpressions.Regex.IsMatch(
                lines[separatorIdx].Trim(), @"^[\|\-\:\s]+$");
            // A line made only of '|', '-', ':' and whitespace counts as the header separator and
            // is neither rendered nor counted. Without a separator, body rows start on the very
            // next line.
            if (isSeparator)
                rowStart = separatorIdx + 1;
            else
                rowStart = separatorIdx;

            // 收集表格行
            var rows = new List<string[]>();
            rows.Add(ParseTableRow(lines[headerRowIdx]));

            // Body rows end at a blank line, at a line not starting with '|', or at the end of the
            // input.
            for (int i = rowStart; i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]); i++)
            {
                if (!lines[i].TrimStart().StartsWith("|"))
                    break;
                rows.Add(ParseTableRow(lines[i]));
            }

            var para = new Paragraph
            {
                Margin = new Thickness(0, 4, 0, 6),
                FontSize = 12,
                FontFamily = new FontFamily("Consolas, Courier New")
            };

            foreach (var row in rows)
            {
                para.Inlines.Add(new Run(string.Join(" | ", row) + "\n"));
            }

            doc.Blocks.Add(para);
            // Because rows includes the header, rowStart + rows.Count - 1 is the line after the
            // last body row. Example: header at 0, separator at 1 and body at 2-3 give rowStart 2
            // and 3 rows, so it returns 4.
            return rowStart + rows.Count - 1;
        }

        private string[] ParseTableRow(string line)
        {
            // TrimStart and TrimEnd drop every leading and trailing pipe, but the cells are not
            // trimmed. "| a | b |" yields " a " and " b ", which the table joins as " a  |  b ".
            return line.Trim().TrimStart('|').TrimEnd('|').Split('|');
        }

        /// <summary>
        /// The start line is always taken, which guarantees progress. Later lines are added until a
        /// blank line or a line that could start another block. This stop test is looser than the
        /// dispatcher's: any '#' or '|' line ends the paragraph, even "# A". Kept lines are joined
        /// with '\n'.
        /// </summary>
        private int ParseParagraph(FlowDocument doc, string[] lines, int start)
        {
            var paraLines = new List<string>();
            paraLines.Add(lines[start]);

            int i = start + 1;
            while (i < lines.Length)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line) ||
                    line.TrimStart().StartsWith("```") ||
                    line.TrimStart().StartsWith("#") ||
                    line.TrimStart().StartsWith("- ") ||
                    line.TrimStart().StartsWith("* ") ||
                    System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d+\.\s+") ||
                    line.TrimStart().StartsWith("|"))
                    break;
                paraLines.Add(line);
                i++;
            }

            string paraText = string.Join("\n", paraLines);
            doc.Blocks.Add(CreateParagraph(paraText));
            return i;
        }

        private Paragraph CreateHeader(string text, int level)
        {
            var para = new Paragraph();
            // Level 2 gets size 15 and level 3 gets 14, just above the document's base size of 13.
            // Markup in the header text is still parsed.
            para.FontSize = level == 2 ? 15 : 14;
            para.FontWeight = FontWeights.SemiBold;
            para.Margin = new Thickness(0, 6, 0, 3);
            para.Inlines.AddRange(ParseInlines(text));
            return para;
        }

        private Paragraph CreateListItem(string text, string bullet)
        {
            // The negative TextIndent against the left Padding makes a hanging indent: the bullet
            // line starts at 4 and wrapped lines at 18.
            var para = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 3),
                TextIndent = -14,
                Padding = new Thickness(18, 0, 0, 0),
                Inlines = { new Run(bullet + " ") }
            };
            para.Inlines.AddRange(ParseInlines(text));
            return para;
        }

        private Paragraph CreateParagraph(string text)
        {
            var para = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 4)
            };
            para.Inlines.AddRange(ParseInlines(text));
            return para;
        }

        private static bool IsWebLink(Uri uri)
        {
            // Only absolute http, https and mailto URIs pass, so relative addresses and file paths
            // return false.
            if (uri == null || !uri.IsAbsoluteUri)
                return false;
            return uri.Scheme == Uri.UriSchemeHttp
                || uri.Scheme == Uri.UriSchemeHttps
                || uri.Scheme == Uri.UriSchemeMailto;
        }

        /// <summary>
        /// Scans left to right and, at each position, tries the patterns in list order; the first
        /// pattern that matches exactly there wins. Otherwise the text up to the nearest later
        /// match becomes one plain Run. Matched content is not parsed again, so markup nested in
        /// bold, italic or link text shows literally.
        /// </summary>
        private List<Inline> ParseInlines(string text)
        {
            var inlines = new List<Inline>();
            // Order matters: bold is tried before italic because, at "**x**", the italic pattern
            // would take "**x*" with group "*x".
            var patterns = new (string pattern, Func<System.Text.RegularExpressions.Match, int, int, Inline> createInline)[]
            {
                // 行内代码
                ("`([^`]+)`", (m, s, l) => new Run(m.Groups[1].Value)
                {
                    FontFamily = new FontFamily("Consolas, Courier New"),
                    Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                    FontSize = 12
                }),
                // 加粗
                (@"\*\*(.+?)\*\*", (m, s, l) => new Bold(new Run(m.Groups[1].Value))),
                // 斜体
                (@"\*(.+?)\*", (m, s, l) => new Italic(new Run(m.Groups[1].Value))),
                // 图片 (![alt](url))
                (@"!\[([^\]]*)\]\(([^)]+)\)", (m, s, l) => {
                    var alt = m.Groups[1].Value;
                    var url = m.Groups[2].Value;
                    var img = new System.Windows.Controls.Image
                    {
                        MaxWidth = 240,
                        MaxHeight = 320,
                        ToolTip = alt
                    };
                    // A decode or load failure is swallowed, and an Image with no source is still
                    // returned with its alt text as the tooltip.
                    try
                    {
                        // Everything after the first comma is base64-decoded whatever media type
                        // is declared; with no comma, the whole string is decoded.
                        if (url.StartsWith("data:"))
                        {
                            string base64 = url;
                            int commaIdx = base64.IndexOf(',');
                            if (commaIdx >= 0) base64 = base64.Substring(commaIdx + 1);
                            var ms = new System.IO.MemoryStream(System.Convert.FromBase64String(base64));
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.StreamSource = ms;
                            // OnLoad makes the bitmap read the whole stream during EndInit, so the
                            // image does not rely on the stream afterwards.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.EndInit();
                            img.Source = bitmap;
                        }
                        else
                        {
                            img.Source = new BitmapImage(new Uri(url, UriKind.RelativeOrAbsolute));
                        }
                    }
                    catch { }
                    return new InlineUIContainer(img);
                }),
                // 链接 [text](url)
                (@"\[([^\]]+)\]\(([^)]+)\)", (m, s, l) => {
                    var url = m.Groups[2].Value;
                    // An address the Uri parser rejects leaves the link without a target.
                    Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var navigateUri);
                    var hyperlink = new Hyperlink(new System.Windows.Documents.Run(m.Groups[1].Value))
                    {
                        NavigateUri = navigateUri,
                        IsEnabled = true
                    };
                    // A click only launches absolute http, https or mailto addresses through the
                    // shell, and a launch failure is swallowed.
                    hyperlink.RequestNavigate += (sender, args) => {
                        var target = args.Uri;
                        if (!IsWebLink(target))
                            return;
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
                        catch { }
                    };
                    return hyperlink;
                }),
            };

            int idx = 0;
            while (idx < text.Length)
            {
                bool matched = false;
                foreach (var (pattern, createInline) in patterns)
                {
                    // Regex.Match returns the leftmost match, so a match at Index 0 is found
                    // whenever a pattern can start at idx.
                    var match = System.Text.RegularExpressions.Regex.Match(text.Substring(idx), pattern);
                    if (match.Success && match.Index == 0)
                    {
                        inlines.Add(createInline(match, idx, text.Length));
                        idx += match.Length;
                        matched = true;
                        break;
                    }
                }

                // Example: for "see **x** now", nothing starts at 0 and bold is next at 4, so "see
                // " becomes a plain Run and idx jumps to 4.
                if (!matched)
                {
                    // 找到下一个模式或结尾
                    int nextPatternStart = text.Length;
                    foreach (var (pattern, _) in patterns)
                    {
                        var match = System.Text.RegularExpressions.Regex.Match(text.Substring(idx), pattern);
                        if (match.Success && match.Index > 0)
                        {
                            nextPatternStart = Math.Min(nextPatternStart, idx + match.Index);
                        }
                    }

                    int plainLength = Math.Min(nextPatternStart - idx, text.Length - idx);
                    if (plainLength > 0)
                    {
                        // Example: "a  \n" becomes "a\n". Two spaces are stripped only before the
                        // segment's final newline; any earlier in the segment stay.
                        string segment = text.Substring(idx, plainLength);
                        // 去掉尾部的 Markdown 硬换行标记（2 空格），保留换行
                        if (segment.EndsWith("  \n"))
                            segment = segment.Remove(segment.Length - 3, 2);
                        inlines.Add(new Run(segment));
                        idx += plainLength;
                    }
                    else
                    {
                        idx++;
                    }
                }
            }

            return inlines;
        }
    }
}
