// Part of the stand-in for Word's interop assembly (Microsoft.Office.Interop.Word): ranges and paragraphs over a document's text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>A span [Start, End) of character offsets that moves with edits made before it.</summary>
    public class Range
    {
        internal readonly Document Doc;
        private Find _find;
        private ParagraphFormat _format;

        internal Range(Document doc, int start, int end)
        {
            Doc = doc;
            Start = start;
            End = end;
            doc.Track(this);
        }

        public int Start { get; internal set; }
        public int End { get; internal set; }

        /// <summary>
        /// Setting it replaces the span, except the document's final mark and a table cell's "\r\a",
        /// which stay; the range then covers the new text (and the kept mark).
        /// </summary>
        public string Text
        {
            get => Doc.Text.Substring(Start, End - Start);
            set
            {
                value = value ?? "";
                int s = Start, e = End;
                if (e == Doc.Text.Length) { e--; s = Math.Min(s, e); }
                if (e - s >= 2 && Doc.Text[e - 2] == '\r' && Doc.Text[e - 1] == '\a') e -= 2;
                int kept = End - e;
                Doc.Replace(s, e, value, this);
                Start = s;
                End = s + value.Length + kept;
            }
        }

        /// <summary>The same Find for the life of this range, so its settings persist between statements.</summary>
        public Find Find => _find ?? (_find = new Find(this));

        /// <summary>The paragraphs the range touches; [1] is the one holding Start.</summary>
        public Paragraphs Paragraphs => new Paragraphs(Doc, this);

        public void SetRange(int Start, int End)
        {
            this.Start = Math.Max(0, Math.Min(Start, Doc.Text.Length));
            this.End = Math.Max(this.Start, Math.Min(End, Doc.Text.Length));
            _find?.Restart();
        }

        /// <summary>Inserts at the end (before the final mark at most) and grows the range over the text.</summary>
        public void InsertAfter(string Text)
        {
            int p = Math.Min(End, Doc.Text.Length - 1);
            Doc.Replace(p, p, Text, this);
            End += Text.Length;
        }

        public void InsertParagraphAfter() => InsertAfter("\r");

        /// <summary>Words as Word counts them: each CJK character, and each run of other non-blank characters.</summary>
        public int ComputeStatistics(WdStatistic Statistic) =>
            Regex.Matches(Text, @"[\u3400-\u9fff]|[^\s\u3400-\u9fff\u3000-\u303f\uff00-\uffef]+").Count;

        /// <summary>Makes this span the document's selection.</summary>
        public void Select() => Doc.Selection.Set(Start, End);

        // Formatting only: the values are kept on this range object and change no text.
        public WdColorIndex HighlightColorIndex { get; set; }
        public int Bold { get; set; }
        public ParagraphFormat ParagraphFormat => _format ?? (_format = new ParagraphFormat());
    }

    public class ParagraphFormat
    {
        public WdParagraphAlignment Alignment { get; set; }
    }

    /// <summary>Live, 1-based paragraphs of the document or of a range, read from the text on each use.</summary>
    public class Paragraphs : IEnumerable
    {
        private readonly Document _doc;
        private readonly Range _within;

        internal Paragraphs(Document doc, Range within)
        {
            _doc = doc;
            _within = within;
        }

        private List<int[]> List()
        {
            if (_within == null) return _doc.Bounds();
            int s = _within.Start, e = _within.End;
            return _doc.Bounds().Where(b => b[0] <= s ? s < b[1] : b[0] < e).ToList();
        }

        public int Count => List().Count;

        public Paragraph this[int Index]
        {
            get
            {
                var b = List()[Index - 1];
                return new Paragraph(new Range(_doc, b[0], b[1]));
            }
        }

        public IEnumerator GetEnumerator() => List().Select(b => new Paragraph(new Range(_doc, b[0], b[1]))).ToList().GetEnumerator();
    }

    public class Paragraph
    {
        // Style names this stand-in knows, with their outline level (10 = body text).
        private static readonly Dictionary<string, int> Styles = Enumerable.Range(1, 9)
            .SelectMany(n => new[] { ("标题 " + n, n), ("Heading " + n, n) })
            .Concat(new[] { ("正文", 10), ("Normal", 10) })
            .ToDictionary(x => x.Item1, x => x.Item2);

        internal Paragraph(Range range) { Range = range; }

        public Range Range { get; }

        public WdOutlineLevel OutlineLevel => (WdOutlineLevel)Styles[Range.Doc.StyleAt(Range.Start)];

        /// <summary>Takes a style name; throws like Word for a style the document does not have.</summary>
        public void set_Style(ref object prop)
        {
            if (!(prop is string name) || !Styles.ContainsKey(name))
                throw new COMException("The requested member of the collection does not exist.");
            Range.Doc.SetStyle(Range.Start, name);
        }
    }
}
