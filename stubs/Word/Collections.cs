// Part of the stand-in for Word's interop assembly (Microsoft.Office.Interop.Word): comments, pictures and tables of a document.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>The comments added so far, 1-based, in order of adding.</summary>
    public class Comments : IEnumerable
    {
        private readonly Document _doc;
        private readonly List<Comment> _items = new List<Comment>();

        internal Comments(Document doc) { _doc = doc; }

        public int Count => _items.Count;
        public Comment this[int Index] => _items[Index - 1];

        public Comment Add(Range Range, object Text = null)
        {
            var c = new Comment { Scope = _doc.Range(Range.Start, Range.End), Text = Text as string ?? "" };
            _items.Add(c);
            return c;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Comment
    {
        /// <summary>The commented text (its own range, so it moves with edits).</summary>
        public Range Scope { get; internal set; }

        /// <summary>The comment's text.</summary>
        public string Text { get; internal set; }
    }

    /// <summary>Pictures added so far, 1-based, each anchored at a position in the text (no character is inserted).</summary>
    public class InlineShapes : IEnumerable
    {
        private readonly List<InlineShape> _items = new List<InlineShape>();

        public int Count => _items.Count;
        public InlineShape this[int Index] => _items[Index - 1];

        /// <summary>
        /// Records the picture at Range's start. The file is read, as Word does, so a missing file throws;
        /// a range that is not collapsed is replaced by the picture.
        /// </summary>
        public InlineShape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
        {
            File.ReadAllBytes(FileName);
            var r = (Range)Range;
            if (r.End > r.Start) r.Text = "";
            var shape = new InlineShape { FileName = FileName, Range = r.Doc.Range(r.Start, r.Start) };
            _items.Add(shape);
            return shape;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class InlineShape
    {
        public string FileName { get; internal set; }
        public Range Range { get; internal set; }
        public float Width { get; set; }
    }

    public class Tables
    {
        private readonly List<Table> _items = new List<Table>();

        public int Count => _items.Count;
        public Table this[int Index] => _items[Index - 1];

        /// <summary>
        /// Replaces the range with a table of empty cells ("\r\a" each), starting a new paragraph first
        /// when the range starts inside one.
        /// </summary>
        public Table Add(Range Range, int NumRows, int NumColumns, object DefaultTableBehavior = null, object AutoFitBehavior = null)
        {
            var doc = Range.Doc;
            if (Range.End > Range.Start) Range.Text = "";
            int p = Range.Start;
            if (p > 0 && doc.Text[p - 1] != '\r' && doc.Text[p - 1] != '\a')
            {
                doc.Replace(p, p, "\r");
                p++;
            }
            doc.Replace(p, p, string.Concat(Enumerable.Repeat("\r\a", NumRows * NumColumns)));
            var table = new Table(doc, p, NumRows, NumColumns);
            _items.Add(table);
            return table;
        }
    }

    public class Table
    {
        private readonly Document _doc;
        private readonly Cell[,] _cells;

        internal Table(Document doc, int start, int rows, int cols)
        {
            _doc = doc;
            _cells = new Cell[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    _cells[r, c] = new Cell { Range = new Range(doc, start + 2 * (r * cols + c), start + 2 * (r * cols + c) + 2) };
            Rows = new Rows(this);
        }

        /// <summary>1-based; the cell's range holds "text\r\a".</summary>
        public Cell Cell(int Row, int Column) => _cells[Row - 1, Column - 1];

        public Rows Rows { get; }

        internal Row Row(int index) => new Row { Range = _doc.Range(_cells[index - 1, 0].Range.Start, _cells[index - 1, _cells.GetLength(1) - 1].Range.End) };

        public Borders Borders { get; } = new Borders();

        /// <summary>Knows "网格型" (Table Grid); throws like Word for other names.</summary>
        public void set_Style(object prop)
        {
            if (!(prop is string name) || (name != "网格型" && name != "Table Grid"))
                throw new COMException("The requested member of the collection does not exist.");
        }

        public void AutoFitBehavior(WdAutoFitBehavior Behavior) { }
    }

    public class Cell
    {
        public Range Range { get; internal set; }
    }

    public class Rows
    {
        private readonly Table _table;

        internal Rows(Table table) { _table = table; }

        public Row this[int Index] => _table.Row(Index);
    }

    public class Row
    {
        public Range Range { get; internal set; }
    }

    public class Borders
    {
        public int Enable { get; set; }
    }
}
