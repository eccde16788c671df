using System;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools;
using WordOllama;

namespace Start
{
    /// <summary>
    /// Word's part of starting the add-in: a document, a selection, loading the add-in as the VSTO
    /// runtime does, and one click on its ribbon.
    /// Usage: mono Start.exe &lt;file.docx&gt; &lt;ribbon control name&gt; [paragraph number, default 1] [combo box text]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: mono Start.exe <file.docx> <ribbon control name> [paragraph number] [combo box text]");
                return 2;
            }

            var word = new Application();
            Document doc = word.Documents.Open(args[0]);
            Range paragraph = doc.Paragraphs[args.Length > 2 ? int.Parse(args[2]) : 1].Range;
            // The paragraph's text without its mark, as a user selects it.
            doc.Range(paragraph.Start, paragraph.End - 1).Select();

            ThisAddIn addIn = AddInHost.Load<ThisAddIn>(word);
            int exitCode = 0;
            try
            {
                AddInHost.Click(addIn, args[1], args.Length > 3 ? args[3] : null);
            }
            catch (Exception ex)
            {
                Console.WriteLine(args[1] + " failed: " + ex.GetType().Name + ": " + ex.Message);
                exitCode = 1;
            }

            Console.WriteLine("Paragraphs:");
            int n = 1;
            foreach (Paragraph p in doc.Paragraphs)
            {
                Console.WriteLine($"  {n++}: {p.Range.Text.TrimEnd('\r')}");
            }
            Console.WriteLine("Comments:");
            foreach (Comment c in doc.Comments)
            {
                Console.WriteLine($"  \"{c.Scope.Text}\": {c.Text}");
            }
            AddInHost.Unload(addIn);
            return exitCode;
        }
    }
}
