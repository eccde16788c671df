using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Tools;
using WordOllama.lib;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace WordOllama.Tests
{
    /// <summary>The ribbon's one-click actions and ThisAddIn's document helpers, on the Word and model server stand-ins.</summary>
    public class AddInTests
    {
        /// <summary>
        /// The echo prefix the assertions expect from model llama3.2:3b. The prompt follows it, for
        /// example "改写：\n甲方付款".
        /// </summary>
        private const string Reply = "[llama3.2:3b] ";

        /// <summary>
        /// xUnit builds a new instance for every test, so Init and UseOllama run before each one
        /// and undo changes to the model and settings made by earlier tests.
        /// </summary>
        public AddInTests()
        {
            TestEnv.Init();
            TestEnv.UseOllama("llama3.2:3b");
        }

        /// <summary>A new document with its first paragraph selected (without its mark).</summary>
        private static Word.Document SelectFirst(params string[] paragraphs)
        {
            var doc = TestEnv.NewDocument(paragraphs);
            var first = doc.Paragraphs[1].Range;
            // End - 1 leaves out the paragraph mark. For "甲方付款\r" the paragraph spans 0..5 and the
            // selection 0..4, so the prompt gets the bare text.
            doc.Range(first.Start, first.End - 1).Select();
            return doc;
        }

        private static void ClickC1(string function)
        {
            // The C1 prompt comes first and is joined to the selection with "\n", as the expected
            // replies show. The C1_Funt value picks what is done with the reply; it is read here
            // under that name.
            AppConfig.Instance.SetSetting("C1_Prompt", "改写：");
            AppConfig.Instance.SetSetting("C1_Funt", function);
            AddInHost.Click(TestEnv.AddIn, "C1");
        }

        [Fact]
        public void OneClickIn_InsertsTheReplyBelowTheSelectedParagraph()
        {
            var doc = SelectFirst("甲方付款", "乙方交货");
            ClickC1("In");
            // Function "In" leaves the selection as it was and adds the reply as a new paragraph
            // between the first and second paragraphs.
            Assert.Equal("甲方付款\r" + Reply + "改写：\n甲方付款\r乙方交货\r", doc.Content.Text);
        }

        [Fact]
        public void OneClickInDiff_ReplacesTheSelectionAsATrackedRevision()
        {
            var doc = SelectFirst("甲方付款", "乙方交货");
            ClickC1("InDiff");
            // Function "InDiff" replaces the selected text with the reply. TrackRevisions reads
            // false again afterwards. Rejecting all revisions then brings back the original text,
            // which shows the change was recorded as revisions.
            Assert.Equal(Reply + "改写：\n甲方付款\r乙方交货\r", doc.Content.Text);
            Assert.False(doc.TrackRevisions);
            doc.Revisions.RejectAll();
            Assert.Equal("甲方付款\r乙方交货\r", doc.Content.Text);
        }

        [Fact]
        public void CustomPromptComboCM_CommentsTheSelection()
        {
            // A single custom prompt whose Function "CM" turns the reply into a comment.
            // LoadCustomPrompts has to run after the file is written so that the combo box lists
            // "审查".
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama", "OneClickCustomPrompts.json"),
                "[{\"Name\":\"审查\",\"Prompt\":\"审查：\",\"Function\":\"CM\"}]");
            Globals.Ribbons.Ribbon1.LoadCustomPrompts();
            var doc = SelectFirst("甲方付款", "乙方交货");
            AddInHost.Click(TestEnv.AddIn, "CustomPromptComboBox", "审查");
            // The document text stays unchanged. The reply appears only as a comment, scoped to
            // the selected words.
            Assert.Equal("甲方付款\r乙方交货\r", doc.Content.Text);
            var comment = doc.Comments[1];
            Assert.Equal("甲方付款", comment.Scope.Text);
            Assert.Equal(Reply + "审查：\n甲方付款", comment.Text);
        }

        [Fact]
        public void OneClick_WithEmptySelection_CallsNoModelAndSaysSo()
        {
            // A model call would fail here and notify that instead.
            AppConfig.Instance.OllamaModel = "unknown-model";
            var doc = TestEnv.NewDocument("甲方付款");
            ClickC1("In");
            Assert.Equal("甲方付款\r", doc.Content.Text);
            // With nothing selected the handler stops before any model call and reports the
            // problem in the ribbon's notify icon balloon.
            Assert.Equal("请先选择需要处理的文本", Globals.Ribbons.Ribbon1.notifyIcon.BalloonTipText);
        }

        [Fact]
        public void ChangeRibbonLabels_AnEmptiedLabelGivesBackThePlaceholder()
        {
            var ribbon = Globals.Ribbons.Ribbon1;
            // ChangeRibbonLabels copies the C1_label setting onto the button. An empty value falls
            // back to the default label "一键1" instead of leaving the button blank.
            AppConfig.Instance.SetSetting("C1_label", "合同审查");
            ribbon.ChangeRibbonLabels();
            Assert.Equal("合同审查", ribbon.C1.Label);
            AppConfig.Instance.SetSetting("C1_label", "");
            ribbon.ChangeRibbonLabels();
            Assert.Equal("一键1", ribbon.C1.Label);
        }

        [Fact]
        public void InsertTextBelowSelection_GoesAfterTheRangesLastParagraph()
        {
            var doc = TestEnv.NewDocument("一", "二");
            // Offsets run 0 "一", 1 "\r", 2 "二", 3 "\r". Range 0..3 therefore ends inside the
            // second paragraph, and the text is added after that paragraph as a new third one.
            TestEnv.AddIn.InsertTextBelowSelection(doc.Range(0, 3), "三");
            Assert.Equal("一\r二\r三\r", doc.Content.Text);
        }

        [Fact]
        public void GetDifferences_MarksDeletedAndInsertedWords()
        {
            // The diff works on whole words. Joining everything except inserted parts rebuilds the
            // old text, and joining everything except deleted parts rebuilds the new one. Only
            // "quick" and "slow" are marked as changed, so the spaces and the words around them
            // stay unchanged.
            var diffs = TestEnv.AddIn.GetDifferences("the quick fox", "the slow fox");
            Assert.Equal("the quick fox", string.Concat(diffs.Where(d => d.Type != ThisAddIn.DiffType.Inserted).Select(d => d.Text)));
            Assert.Equal("the slow fox", string.Concat(diffs.Where(d => d.Type != ThisAddIn.DiffType.Deleted).Select(d => d.Text)));
            Assert.Equal(new[] { "quick", "slow" }, diffs.Where(d => d.Type != ThisAddIn.DiffType.Unchanged).Select(d => d.Text));
        }

        /// <summary>
        /// Report adds each step straight to the list. This avoids Progress&lt;T&gt;, which posts
        /// to a synchronization context, so the count can be checked as soon as the await returns.
        /// </summary>
        private class Steps : List<string>, IProgress<string>
        {
            public void Report(string value) => Add(value);
        }

        /// <summary>
        /// Writes a minimal .docx that holds only word/document.xml, one run per paragraph.
        /// Paragraph text is pasted into the XML unescaped, so it must not contain '&lt;' or
        /// '&amp;'.
        /// </summary>
        private static string Docx(string name, params string[] paragraphs)
        {
            string path = Path.Combine(TestEnv.AppData, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            {
                writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                    string.Concat(paragraphs.Select(p => "<w:p><w:r><w:t>" + p + "</w:t></w:r></w:p>")) + "</w:body></w:document>");
            }
            return path;
        }

        [Fact]
        public async Task CompareAndAnalyzeDifferences_WritesDifferencesAndAnalysisIntoANewDocument()
        {
            string before = Docx("before.docx", "第一条 甲方付款", "第二条 乙方交货");
            string after = Docx("after.docx", "第一条 甲方付款", "第二条 乙方三日内交货");
            int open = TestEnv.Word.Documents.Count;
            var steps = new Steps();

            // "甲方" is the party whose side the analysis takes; steps receives the progress
            // messages.
            var doc = await TestEnv.AddIn.CompareAndAnalyzeDifferences(before, after, "甲方", steps);

            Assert.Same(TestEnv.Word.ActiveDocument, doc);
            Assert.Equal(open + 1, TestEnv.Word.Documents.Count);
            string text = doc.Content.Text;
            // Only the changed clause is listed, as a "[删除]" line followed by its "[新增]" line. The
            // analysis heading and the model's reply come after it.
            Assert.Contains("\r[删除] 第二条 乙方交货\r[新增] 第二条 乙方三日内交货\r二、分析\r" + Reply, text);
            // The party shows up through the echoed prompt. Unchanged clauses such as "第一条" are
            // neither listed nor sent.
            Assert.Contains("站在甲方的立场", text);
            Assert.DoesNotContain("第一条", text);
            // A successful run reports exactly five progress steps.
            Assert.Equal(5, steps.Count);
        }

        [Fact]
        public async Task CompareAndAnalyzeDifferences_WhenTheModelFails_ThrowsAndWritesNoDocument()
        {
            string before = Docx("before-fail.docx", "第一条 甲方付款");
            string after = Docx("after-fail.docx", "第一条 乙方付款");
            // An unknown model makes the model call fail. The method throws
            // InvalidOperationException instead of writing a partial document.
            AppConfig.Instance.OllamaModel = "unknown-model";
            int open = TestEnv.Word.Documents.Count;
            var steps = new Steps();

            await Assert.ThrowsAsync<InvalidOperationException>(() => TestEnv.AddIn.CompareAndAnalyzeDifferences(before, after, "甲方", steps));

            Assert.Equal(open, TestEnv.Word.Documents.Count);
            // No completion step is reported and no new document is opened, so the failure happens
            // before any output document exists.
            Assert.DoesNotContain("对比分析完成", steps);
        }
    }
}
