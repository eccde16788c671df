/*
 * Lets the user pick two .docx files and a party identity, then runs the add-in's comparison on a
 * background thread and shows the Word document it returns. Both file buttons share one dialog
 * helper that writes the chosen path into the given text box. The compare handler checks its
 * inputs, disables its button during the run, streams status text through a Progress, and
 * re-enables the button whether the run succeeds or throws.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Document = Microsoft.Office.Interop.Word.Document;
using WordOllama;
using WordOllama.lib;

namespace WordOllama.NewUI
{
    public partial class DocxDiffAnalyze : Window
    {
        /// <summary>
        /// Holds the document from the latest comparison and is replaced on each run.
        /// </summary>
        private Document _outputDoc;

        public DocxDiffAnalyze()
        {
            InitializeComponent();
            ThemeManager.ApplyTheme(this.Resources);
        }

        private void SelectFile(TextBox textBox)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Word Documents|*.docx",
                Title = "选择文档"
            };
            // ShowDialog returns a nullable bool, so a cancelled dialog leaves the text box
            // unchanged.
            if (dialog.ShowDialog() == true)
            {
                textBox.Text = dialog.FileName;
            }
        }

        private void BtnSelectFile1_Click(object sender, RoutedEventArgs e) => SelectFile(Path1TextBox);
        private void BtnSelectFile2_Click(object sender, RoutedEventArgs e) => SelectFile(Path2TextBox);

        private async void BtnCompare_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(Path1TextBox.Text) || string.IsNullOrEmpty(Path2TextBox.Text))
            {
                MessageBox.Show("错误：请先选择需要对比的文档。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (string.IsNullOrEmpty(WhoComboBox.Text))
            {
                MessageBox.Show("错误：请选择或填写我方身份。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            BtnCompare.IsEnabled = false;
            lblStatus.Text = "正在进行对比分析...";

            try
            {
                // Control values are read here on the UI thread because the Task.Run lambda below
                // must not touch WPF controls.
                string path1 = Path1TextBox.Text;
                string path2 = Path2TextBox.Text;
                string who = WhoComboBox.Text;

                // A Progress created on the UI thread posts its reports back to that thread, so
                // the background work can update the label.
                var progress = new Progress<string>(s => lblStatus.Text = s);

                _outputDoc = await Task.Run(() => Globals.ThisAddIn.CompareAndAnalyzeDifferences(path1, path2, who, progress));

                // 显示输出的 Word 文档
                await this.Dispatcher.InvokeAsync(() =>
                {
                    _outputDoc.Application.Visible = true;
                    _outputDoc.Activate();
                });
                lblStatus.Text = "对比分析完成";
            }
            catch (Exception ex)
            {
                MessageBox.Show("错误: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs in finally so a failed comparison does not leave the button disabled.
                BtnCompare.IsEnabled = true;
            }
        }
    }
}
