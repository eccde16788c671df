// Part of the stand-in for Word's interop assembly (Microsoft.Office.Interop.Word): the application, its documents, window and selection.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public delegate void ApplicationEvents4_DocumentChangeEventHandler();

    /// <summary>An in-memory Word: documents live only in this process.</summary>
    public class Application
    {
        internal Document Active;

        public Application()
        {
            Documents = new Documents(this);
        }

        public Documents Documents { get; }

        /// <summary>Like Word, throws when no document is open.</summary>
        public Document ActiveDocument => Active ?? throw new COMException("This command is not available because no document is open.", unchecked((int)0x800A1098));

        public Selection Selection => ActiveDocument.Selection;

        public Window ActiveWindow { get; } = new Window();

        public bool Visible { get; set; }

        /// <summary>Raised when a document is created or opened and so becomes the active one.</summary>
        public event ApplicationEvents4_DocumentChangeEventHandler DocumentChange;

        internal void RaiseDocumentChange() => DocumentChange?.Invoke();
    }

    public class Documents
    {
        private readonly Application _app;
        private readonly List<Document> _docs = new List<Document>();
        private int _made;

        internal Documents(Application app) { _app = app; }

        public int Count => _docs.Count;

        /// <summary>A new empty document (one empty paragraph) that becomes the active one.</summary>
        public Document Add()
        {
            var doc = Create();
            _app.RaiseDocumentChange();
            return doc;
        }

        private Document Create()
        {
            var doc = new Document(_app, "文档" + ++_made);
            _docs.Add(doc);
            _app.Active = doc;
            return doc;
        }

        /// <summary>Reads the paragraph texts of a .docx (the w:t runs of each w:p) into a new active document.</summary>
        public Document Open(string FileName)
        {
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            XDocument xml;
            using (var zip = new ZipArchive(File.OpenRead(FileName), ZipArchiveMode.Read))
            using (var s = zip.GetEntry("word/document.xml").Open())
                xml = XDocument.Load(s);
            var paras = xml.Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value)));
            var doc = Create();
            doc.Name = Path.GetFileName(FileName);
            doc.Content.Text = string.Join("\r", paras);
            _app.RaiseDocumentChange();
            return doc;
        }

        internal void Remove(Document doc)
        {
            _docs.Remove(doc);
            if (_app.Active == doc) _app.Active = _docs.LastOrDefault();
        }
    }

    public class Window
    {
        /// <summary>Display only: nothing to do in memory.</summary>
        public void ScrollIntoView(object obj, object Start = null) { }
    }

    /// <summary>The document's cursor or selected span; follows edits like a range.</summary>
    public class Selection
    {
        private readonly Range _r;

        internal Selection(Document doc) { _r = new Range(doc, 0, 0); }

        public int Start => _r.Start;
        public int End => _r.End;

        /// <summary>A new range over the selection; it stays where it is when the selection moves.</summary>
        public Range Range => _r.Doc.Range(_r.Start, _r.End);

        /// <summary>A collapsed selection reads as the character at the cursor, as in Word.</summary>
        public string Text => _r.Start < _r.End ? _r.Text : _r.Doc.Text.Substring(_r.Start, 1);

        /// <summary>Inserts at the cursor, replacing a non-empty selection, and leaves the cursor after the text.</summary>
        public void TypeText(string Text)
        {
            int s = _r.Start;
            _r.Text = Text;
            Set(s + Text.Length, s + Text.Length);
        }

        public void TypeParagraph() => TypeText("\r");

        internal void Set(int s, int e)
        {
            int last = _r.Doc.Text.Length - 1;
            _r.Start = System.Math.Min(s, last);
            _r.End = System.Math.Max(_r.Start, System.Math.Min(e, _r.Doc.Text.Length));
        }
    }
}
