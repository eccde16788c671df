/*
 * Rewrites a piece of text with an AI model according to a prompt, then shows the rewritten text
 * next to a coloured diff against the input. Prompt templates live in one observable collection.
 * It is loaded from a JSON file under the local application data folder, and the data grid edits
 * it directly. The combo box gets a projection of template names, which SaveTemplates reassigns
 * after every write. Picking a name copies that template's prompt into the prompt box by index.
 * The constructor must load templates before it binds the combo box, because the combo box reads
 * Templates.
 */
using DiffPlex.DiffBuilder.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WordOllama.lib;
using WordOllama.Properties;
using static WordOllama.ThisAddIn;

namespace WordOllama.NewUI
{
    /// <summary>
    /// ModWritting.xaml 的交互逻辑
    /// </summary>
    public partial class ModWritting : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Full path of the JSON template store; the constructor sets it before LoadTemplates,
        /// which reads and writes through it.
        /// </summary>
        private string dataFilePath;
        private ObservableCollection<ModPromptTemplate> _templates;
        public ObservableCollection<ModPromptTemplate> Templates
        {
            get { return _templates; }
            set
            {
                _templates = value;
                OnPropertyChanged(nameof(Templates));
            }
        }
        public ModWritting()
        {
            InitializeComponent();

            // Resolves to WordOllama\customModPrompt.json inside the current user's local
            // application data folder.
            dataFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama", "customModPrompt.json");
            LoadTemplates();
            InitializeTemplateComboBox();


            this.DataContext = this;

            ThemeManager.ApplyTheme(this.Resources);

            // Preloads the input box with Forms.GetText.SelectedText, or with an empty string when
            // that value is null or empty.
            InputTextBox.Text = string.IsNullOrEmpty(Forms.GetText.SelectedText) ? string.Empty : Forms.GetText.SelectedText;

        }

        private void LoadTemplates()
        {
            // Creating the folder first lets the first-run save below succeed.
            string directoryPath = Path.GetDirectoryName(dataFilePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            if (!File.Exists(dataFilePath))
            {
                // 如果文件不存在，初始化为空的集合并保存到文件中
                Templates = new ObservableCollection<ModPromptTemplate>();
                // On first run this writes an empty JSON array and also builds the (empty) combo
                // box list.
                SaveTemplates();
            }
            else
            {
                var json = File.ReadAllText(dataFilePath);
                // A file whose content deserializes to null becomes an empty collection, so
                // Templates is never null after loading.
                var loadedTemplates = JsonConvert.DeserializeObject<ObservableCollection<ModPromptTemplate>>(json) ?? new ObservableCollection<ModPromptTemplate>();
                Templates = new ObservableCollection<ModPromptTemplate>(loadedTemplates);
            }

            // The grid edits this same collection instance, so cell edits and new rows are what
            // SaveTemplates later serializes.
            TemplateDataGrid.ItemsSource = Templates;
        }

        private void SaveTemplates()
        {
            var json = JsonConvert.SerializeObject(Templates, Formatting.Indented);
            File.WriteAllText(dataFilePath, json);

            // Reassigning ItemsSource after each write keeps the name list in step with added,
            // renamed or removed templates.
            InitializeTemplateComboBox();
        }
        private void InitializeTemplateComboBox()
        {
            // Names are projected in collection order, so combo box index i refers to
            // Templates[i].
            TemplateComboBox.ItemsSource = Templates.Select(t => t.Name);
        }

        private void TemplateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and skipping that case avoids indexing
            // Templates with -1.
            if (TemplateComboBox.SelectedIndex != -1)
            {
                var selectedTemplate = Templates[TemplateComboBox.SelectedIndex];
                PromptBox.Text = selectedTemplate.Prompt;
            }
        }

        private async Task ModifyNow()
        {
            try
            {
                // Packs the original text, an instruction to output only the revised text, and the
                // user's requirement from PromptBox into one prompt.
                var prompt = "原文本：\n" + InputTextBox.Text + "\n请按以下需求修改原文本,只需要输出修改后的文本结果，不需要客套说话。需求：\n" + PromptBox.Text + "\n 修改结果输出:";
                OutputTextBox.Clear();

                // Both outputs are cleared before the call, so a failed request leaves the output
                // box and diff view empty.
                DiffBox.Document.Blocks.Clear(); // 清空现有块

                
                // Get the response from the AI model
                var res = await Globals.ThisAddIn.GenerateModelSeletor(prompt);
                OutputTextBox.Text = res;
                OutputTextBox.ScrollToEnd();


                // Compares the input with the model's reply; each segment comes back marked
                // Deleted, Inserted or Unchanged, in text order.
                List<ThisAddIn.DiffResult> diffResult = Globals.ThisAddIn.GetDifferences(InputTextBox.Text, OutputTextBox.Text);

                Paragraph paragraph = new Paragraph();

                foreach (var diff in diffResult)
                {
                    // Each segment becomes one run in a single paragraph: deleted text in red
                    // strikethrough, inserted text in green bold, and unchanged text in the
                    // default style.
                    Run run = new Run(diff.Text);
                    switch (diff.Type)
                    {
                        case DiffType.Deleted:
                            run.Foreground = Brushes.Red;
                            run.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                            break;
                        case DiffType.Inserted:
                            run.Foreground = Brushes.Green;
                            run.FontWeight = FontWeights.Bold;
                            break;
                        case DiffType.Unchanged:
                            break;
                    }
                    paragraph.Inlines.Add(run);
                }

                DiffBox.Document.Blocks.Add(paragraph);



            }
            catch (Exception ex)
            {
                // Errors from the model call or the diff are shown here and not rethrown, so the
                // awaiting click handler always resumes.
                MessageBox.Show("发生错误：" + ex.Message);
            }
        }



        private async void ModifyButton_Click(object sender, RoutedEventArgs e)
        {
            // ModifyNow handles its own exceptions, so Hide is reached even when generation fails.
            thisProgressBar.Show();
            await ModifyNow();
            thisProgressBar.Hide();
        }

        private void AddTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            if (CanAddNewRow())
            {
                // Adds a blank row; CanAddNewRow then blocks further rows until this one has both
                // a name and a prompt.
                Templates.Add(new ModPromptTemplate { Name = "", Prompt = "" });
            }
            else
            {
                MessageBox.Show("请先填写完当前行再添加新行。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private bool CanAddNewRow()
        {
            // A row counts as incomplete when its name or its prompt is null, empty or whitespace
            // only.
            return !Templates.Any(p => string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.Prompt));
        }

        private void SaveTemplatesButton_Click(object sender, RoutedEventArgs e)
        {
            // Writes every row as it stands, including incomplete ones.
            SaveTemplates();
            MessageBox.Show("模板已保存", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

        }

        private async void OptimizationButton_Click(object sender, RoutedEventArgs e)
        {
            this.PromptBox.Text = await Utils.PromptOptimizer(PromptBox.Text);
        }

        private void DeleteTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The button lives inside a grid row, so its DataContext is that row's template; any
            // other context is ignored.
            var template = btn.DataContext as ModPromptTemplate;
            if (template != null)
            {
                if(MessageBox.Show("确定要删除这个模板吗？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Templates.Remove(template);
                    // A deletion is written at once, whereas edits and additions are only written
                    // by the save button.
                    SaveTemplates();
                }
            }
        }

        #region 样式部分

        public event PropertyChangedEventHandler PropertyChanged;



        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        private void Copy_Btn_Click(object sender, RoutedEventArgs e)
        {
            // Selecting all first means the whole output goes to the clipboard, not only the
            // user's current selection.
            OutputTextBox.SelectAll();
            OutputTextBox.Copy();
        }
    }
    /// <summary>
    /// One named prompt; it raises change notifications so bound grid cells refresh, and its two
    /// properties are what the JSON store holds.
    /// </summary>
    public class ModPromptTemplate : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private string _prompt;
        public string Prompt
        {
            get { return _prompt; }
            set
            {
                _prompt = value;
                OnPropertyChanged(nameof(Prompt));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
