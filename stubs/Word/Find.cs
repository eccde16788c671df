// Part of the stand-in for Word's interop assembly (Microsoft.Office.Interop.Word): literal find and replace on a range.
using System;
using System.Reflection;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Searches its range literally, ignoring case unless MatchCase. A hit redefines the range to the
    /// hit, and the next Execute searches on from there to the document end (SetRange starts over).
    /// Wildcards, whole words, direction, wrap and formatting are kept but not applied.
    /// </summary>
    public class Find
    {
        private readonly Range _range;
        private bool _afterHit;

        internal Find(Range range) { _range = range; }

        public string Text { get; set; } = "";
        public bool MatchCase { get; set; }
        public bool MatchWildcards { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool Forward { get; set; } = true;
        public WdFindWrap Wrap { get; set; }
        public Replacement Replacement { get; } = new Replacement();

        /// <summary>
        /// Does nothing in this stub; Word's ClearFormatting resets the formatting that the search
        /// must match.
        /// </summary>
        public void ClearFormatting() { }

        internal void Restart() => _afterHit = false;

        /// <summary>Arguments given (not null or Type.Missing) also set the matching properties, as in Word.</summary>
        public bool Execute(object FindText = null, object MatchCase = null, object MatchWholeWord = null, object MatchWildcards = null,
            object MatchSoundsLike = null, object MatchAllWordForms = null, object Forward = null, object Wrap = null,
            object Format = null, object ReplaceWith = null, object Replace = null, object MatchKashida = null,
            object MatchDiacritics = null, object MatchAlefHamza = null, object MatchControl = null)
        {
            if (Given(FindText)) Text = (string)FindText;
            if (Given(MatchCase)) this.MatchCase = Convert.ToBoolean(MatchCase);
            if (Given(MatchWholeWord)) this.MatchWholeWord = Convert.ToBoolean(MatchWholeWord);
            if (Given(MatchWildcards)) this.MatchWildcards = Convert.ToBoolean(MatchWildcards);
            if (Given(Forward)) this.Forward = Convert.ToBoolean(Forward);
            if (Given(Wrap)) this.Wrap = (WdFindWrap)Convert.ToInt32(Wrap);
            if (Given(ReplaceWith)) Replacement.Text = (string)ReplaceWith;
            // MatchSoundsLike, MatchAllWordForms, Format and the last four arguments are never
            // read in this stub; Word applies them.
            var mode = Given(Replace) ? (WdReplace)Convert.ToInt32(Replace) : WdReplace.wdReplaceNone;
            if (string.IsNullOrEmpty(Text)) return false;

            var doc = _range.Doc;
            int from = _afterHit ? _range.End : _range.Start, to = _afterHit ? doc.Text.Length : _range.End;
            int hit = Search(from, to);
            if (hit < 0) return false;
            string rep = Replacement.Text ?? "";
            if (mode == WdReplace.wdReplaceAll)
            {
                for (; hit >= 0; hit = Search(hit + rep.Length, to))
                {
                    doc.Replace(hit, hit + Text.Length, rep);
                    to += rep.Length - Text.Length;
                }
                return true;
            }
            if (mode == WdReplace.wdReplaceOne) doc.Replace(hit, hit + Text.Length, rep, _range);
            _range.Start = hit;
            _range.End = hit + (mode == WdReplace.wdReplaceOne ? rep.Length : Text.Length);
            _afterHit = true;
            return true;
        }

        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards,
            ref object MatchSoundsLike, ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format,
            ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl) =>
            Execute(FindText, MatchCase, MatchWholeWord, MatchWildcards, MatchSoundsLike, MatchAllWordForms, Forward, Wrap,
                Format, ReplaceWith, Replace, MatchKashida, MatchDiacritics, MatchAlefHamza, MatchControl);

        private static bool Given(object o) => o != null && !(o is Missing);

        private int Search(int from, int to) => to - from < Text.Length ? -1
            : _range.Doc.Text.IndexOf(Text, from, to - from, MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    public class Replacement
    {
        public string Text { get; set; } = "";

        /// <summary>
        /// Does nothing in this stub; in Word it clears the formatting that replacements apply.
        /// </summary>
        public void ClearFormatting() { }
    }
}
