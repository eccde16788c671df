/*
 * Reads text from Word's active document: the user's selection or, for the full-text property, the
 * whole body when nothing is selected. Both public properties share one helper that returns an
 * empty string instead of throwing.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Microsoft.Office.Interop.Word;
using System.Windows;
using WordOllama.lib;

namespace WordOllama.Forms
{
    public static class GetText
    {
        private static string GetDocumentText(string type)
        {
            try
            {
                Document doc = Globals.ThisAddIn.Application.ActiveDocument;
                if (doc != null)
                {
                    Selection selection = Globals.ThisAddIn.Application.Selection;
                    // A selection of only whitespace counts as no selection, but a real selection
                    // is returned untrimmed.
                    if (!string.IsNullOrEmpty(selection.Text.Trim()))
                    {
                        return selection.Text;
                    }
                    else if(type=="FULL")
                    {
                        // Only "FULL" falls back to the whole body; any other type, such as the
                        // "SELECT" passed below, gets an empty string.
                        Range contentRange = doc.Content;
                        string fullText = contentRange.Text;
                        // The range's COM object is released after its text has been copied into a
                        // string.
                        ComHelper.ReleaseCom(ref contentRange);
                        return fullText;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    MessageBox.Show("无激活中的文档，请先打开一个文档");
                    return string.Empty;
                }
            }
            catch
            {
                // Any exception ends as an empty string, the same result as an empty selection, so
                // callers cannot tell the two apart.
                return string.Empty;
            }
        }

        public static string SelectedText
        {
            get
            {
                return GetDocumentText("SELECT");
            }
        }

        public static string FullText
        {
            get
            {
                return GetDocumentText("FULL");
            }
        }
    }
}
