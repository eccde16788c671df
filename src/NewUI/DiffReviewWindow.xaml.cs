/*
 * Lists an agent's paragraph changes in a grid and moves Word's view to a change's paragraph when
 * it is selected. Both buttons hand the decision to the agent and then close the window, so the
 * grid itself is never edited.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WordOllama.lib;

namespace WordOllama.NewUI
{
    /// <summary>
    /// 文档更改审查：列出 Agent 的段落变更，全部接受或拒绝修订，选中一项时跳到该段落
    /// </summary>
    public partial class DiffReviewWindow : Window
    {
        private readonly DocumentAgent _agent;

        public DiffReviewWindow(DocumentAgent agent, List<DiffChange> changes)
        {
            InitializeComponent();
            ThemeManager.ApplyTheme(this.Resources);
            _agent = agent;
            ChangesGrid.ItemsSource = changes;
        }

        private void ChangesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection yields null, which fails the pattern match and returns without
            // touching the document.
            if (!(ChangesGrid.SelectedItem is DiffChange change))
                return;
            // The document is read when the selection changes, so it always points at whichever
            // document is active at that moment.
            var app = Globals.ThisAddIn.Application;
            var paragraphs = app.ActiveDocument.Paragraphs;
            // ParagraphIndex is the 1-based paragraph number; a deleted paragraph may lie past the end.
            if (change.ParagraphIndex >= 1 && change.ParagraphIndex <= paragraphs.Count)
            {
                DocumentAgent.FocusOnRange(paragraphs[change.ParagraphIndex].Range, app);
            }
        }

        private void AcceptAll_Click(object sender, RoutedEventArgs e)
        {
            _agent.AcceptAllRevisions();
            Close();
        }

        private void RejectAll_Click(object sender, RoutedEventArgs e)
        {
            _agent.RejectAllRevisions();
            Close();
        }
    }
}
