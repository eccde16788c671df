// Part of the stand-in for Word's interop assembly (Microsoft.Office.Interop.Word): a document as one text buffer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// One text buffer in which every paragraph ends with "\r" (table cells with "\r\a"); the last
    /// "\r" is the final paragraph mark, which no overwrite removes. Every Range made on the
    /// document is kept (weakly) and shifted by each edit.
    /// </summary>
    public class Document
    {
        internal string Text = "\r";
        internal readonly Selection Selection;
        private readonly List<WeakReference<Range>> _ranges = new List<WeakReference<Range>>();
        private readonly List<string> _styles = new List<string> { "正文" }; // one per paragraph
        private List<int[]> _bounds;

        internal Document(Application app, string name)
        {
            Application = app;
            Name = name;
            Comments = new Comments(this);
            Revisions = new Revisions(this);
            InlineShapes = new InlineShapes();
            Tables = new Tables();
            Selection = new Selection(this);
        }

        public Application Application { get; }
        public string Name { get; internal set; }
        public bool TrackRevisions { get; set; }
        public Comments Comments { get; }
        public Revisions Revisions { get; }
        public InlineShapes InlineShapes { get; }
        public Tables Tables { get; }
        public Paragraphs Paragraphs => new Paragraphs(this, null);

        /// <summary>The whole main story: Content.End is the length including the final mark.</summary>
        public Range Content => new Range(this, 0, Text.Length);

        /// <summary>Omitted (null or Type.Missing) bounds mean the start / end of the document.</summary>
        public Range Range(object Start = null, object End = null)
        {
            int s = Start == null || Start is Missing ? 0 : Convert.ToInt32(Start);
            int e = End == null || End is Missing ? Text.Length : Convert.ToInt32(End);
            s = Math.Max(0, Math.Min(s, Text.Length));
            return new Range(this, s, Math.Max(s, Math.Min(e, Text.Length)));
        }

        public Range Range(ref object Start, ref object End) => Range(Start, End);

        public void Activate() => Application.Active = this;

        public void Close() => Application.Documents.Remove(this);

        internal void Track(Range r)
        {
            if (_ranges.Count % 1000 == 999) _ranges.RemoveAll(w => !w.TryGetTarget(out _));
            _ranges.Add(new WeakReference<Range>(r));
        }

        /// <summary>Paragraph spans [start, end), end including the "\r" (and a cell's "\a").</summary>
        internal List<int[]> Bounds()
        {
            if (_bounds != null) return _bounds;
            _bounds = new List<int[]>();
            for (int i = 0, s = 0; i < Text.Length; i++)
            {
                if (Text[i] != '\r') continue;
                int e = i + 1 < Text.Length && Text[i + 1] == '\a' ? i + 2 : i + 1;
                _bounds.Add(new[] { s, e });
                s = e;
            }
            return _bounds;
        }

        /// <summary>0-based index of the paragraph holding position pos.</summary>
        internal int ParagraphIndex(int pos) => Math.Max(0, Bounds().FindIndex(b => b[1] > pos));

        internal string StyleAt(int pos) => _styles[ParagraphIndex(pos)];

        internal void SetStyle(int pos, string style) => _styles[ParagraphIndex(pos)] = style;

        /// <summary>
        /// The one edit: replaces [s, e) with text. Paragraphs split by new marks keep the style of the
        /// paragraph they were typed into; the paragraph ending with the surviving mark keeps its own.
        /// Other ranges shift: a position after the edit moves by the length change, one inside it
        /// collapses onto its start; a range starting at an insertion point moves behind the new text.
        /// </summary>
        internal void Replace(int s, int e, string text, Range owner = null)
        {
            string old = Text.Substring(s, e - s);
            if (TrackRevisions) Revisions.Log.Add(new Revisions.Edit { Start = s, Length = text.Length, Old = old });
            int paragraph = ParagraphIndex(s), removedMarks = old.Count(c => c == '\r'), insertedMarks = text.Count(c => c == '\r');
            string first = _styles[paragraph], last = _styles[paragraph + removedMarks];
            _styles.RemoveRange(paragraph, removedMarks + 1);
            _styles.InsertRange(paragraph, Enumerable.Repeat(first, insertedMarks).Concat(new[] { last }));
            Text = Text.Substring(0, s) + text + Text.Substring(e);
            _bounds = null;
            int shift = text.Length - (e - s);
            foreach (var w in _ranges)
            {
                if (!w.TryGetTarget(out var r) || r == owner) continue;
                int rs = r.Start, re = r.End;
                r.Start = rs >= e ? rs + shift : rs > s ? s : rs;
                r.End = re > e || (re == e && (s < e || rs == re)) ? re + shift : Math.Min(re, s);
            }
        }
    }

    /// <summary>Tracked edits since the last AcceptAll/RejectAll; Range.Text shows the text with them applied.</summary>
    public class Revisions
    {
        internal class Edit { public int Start, Length; public string Old; }
        internal readonly List<Edit> Log = new List<Edit>();
        private readonly Document _doc;

        internal Revisions(Document doc) { _doc = doc; }

        public int Count => Log.Count;

        public void AcceptAll() => Log.Clear();

        /// <summary>Undoes the tracked edits, newest first, so the text is as it was before them.</summary>
        public void RejectAll()
        {
            bool track = _doc.TrackRevisions;
            _doc.TrackRevisions = false;
            for (int i = Log.Count - 1; i >= 0; i--)
                _doc.Replace(Log[i].Start, Log[i].Start + Log[i].Length, Log[i].Old);
            Log.Clear();
            _doc.TrackRevisions = track;
        }
    }
}
