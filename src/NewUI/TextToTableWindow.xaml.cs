/*
 * Turns free text into a table: the window builds a prompt from the input text and a requirement,
 * sends it through the add-in's model call, parses the JSON reply into headers and rows, previews
 * them in a DataGrid and, on request, writes them as a Word table at the current selection.
 * Requirement templates are kept as name/prompt pairs in a JSON file under local application data,
 * loaded at construction, edited in a grid and saved back on demand. The last parsed reply is held
 * in currentResponse, and the insert step reads it, so insertion depends on a successful
 * generation first.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using Word = Microsoft.Office.Interop.Word;
using WordOllama.lib;
using Application = Microsoft.Office.Interop.Word.Application;
using Table = Microsoft.Office.Interop.Word.Table;
using System.Data;
using System.ComponentModel;
using Newtonsoft.Json;
using WordOllama.Properties;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using MaterialDesignThemes.Wpf;
using System.Linq;
using System; // 确保引入System命名空间

namespace WordOllama.NewUI
{
    public partial class TextToTableWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Location of the template JSON file; it has to be set before LoadTemplates runs.
        /// </summary>
        private string dataFilePath;
        private DataTable tableData;
        /// <summary>
        /// Model reply from the latest generation, set only by GenerateTable and read by
        /// InsertToWordButton_Click.
        /// </summary>
        private TableResponse currentResponse;
        private ObservableCollection<TableTemplate> _templates;
        /// <summary>
        /// The setter raises PropertyChanged so bindings against the window's DataContext see a
        /// replaced collection.
        /// </summary>
        public ObservableCollection<TableTemplate> Templates
        {
            get => _templates;
            set
            {
                _templates = value;
                OnPropertyChanged(nameof(Templates));
            }
        }

        public TextToTableWindow()
        {
            // 初始化 dataFilePath
            dataFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama", "TablePrompt.json");

            // InitializeComponent has to run before LoadTemplates, which assigns
            // TemplateDataGrid.ItemsSource and then the combo box source.
            InitializeComponent();
            LoadTemplates();
            InitializeTemplateComboBox();
            ThemeManager.ApplyTheme(Resources);
            
            // 初始化选中的文本
            InputTextBox.Text = string.IsNullOrEmpty(Forms.GetText.SelectedText) 
                ? string.Empty 
                : Forms.GetText.SelectedText;

            // Set last, after Templates is populated, so bindings start from the loaded list.
            DataContext = this;
        }

        private void LoadTemplates()
        {
            // The folder is created first so SaveTemplates can write the file on first run.
            var directoryPath = Path.GetDirectoryName(dataFilePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            if (!File.Exists(dataFilePath))
            {
                // With no file yet, an empty list is written out so later loads find a valid JSON
                // array.
                Templates = new ObservableCollection<TableTemplate>();
                SaveTemplates();
            }
            else
            {
                // Content that deserializes to null, such as the literal null, falls back to an
                // empty list.
                Templates = JsonConvert.DeserializeObject<ObservableCollection<TableTemplate>>(File.ReadAllText(dataFilePath)) ?? new ObservableCollection<TableTemplate>();
            }
            TemplateDataGrid.ItemsSource = Templates;
        }

        private void SaveTemplates()
        {
            // Writes the whole collection, rows still left blank included, over the file, then
            // rebuilds the combo box so it lists the saved names.
            var json = JsonConvert.SerializeObject(Templates, Formatting.Indented);
            File.WriteAllText(dataFilePath, json);
            InitializeTemplateComboBox();
        }

        private void InitializeTemplateComboBox()
        {
            // Only names are shown, in the same order as Templates, and
            // TemplateComboBox_SelectionChanged maps an index back through that order. The list is
            // reassigned only here, at construction and after each save, so unsaved rows are not
            // offered.
            TemplateComboBox.ItemsSource = Templates.Select(t => t.Name);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void TemplateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TemplateComboBox.SelectedIndex != -1)
            {
                // Index lookup stays correct as long as the combo list was built from the current
                // Templates order.
                var selectedTemplate = Templates[TemplateComboBox.SelectedIndex];
                RequirementTextBox.Text = selectedTemplate.Prompt;
            }
        }

        private void DeleteTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is expected to be the grid row's template; any
            // other DataContext leaves the list untouched.
            var selectedTemplate = (sender as Button)?.DataContext as TableTemplate;
            if (selectedTemplate != null)
            {
                if (MessageBox.Show(Properties.Resources.确定要删除这个模板吗, Properties.Resources.确认删除, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Removal is written to disk at once, while additions and edits wait for the
                    // save button.
                    Templates.Remove(selectedTemplate);
                    SaveTemplates();
                }
            }
        }

        private void AddTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            if (CanAddNewRow())
            {
                // The blank row exists only in memory until saved; CanAddNewRow then refuses
                // further rows until this one has both a name and a prompt.
                Templates.Add(new TableTemplate 
                { 
                    Name = string.Empty, 
                    Prompt = string.Empty 
                });
            }
            else
            {
                MessageBox.Show(Properties.Resources.请先填写完当前行再添加新行, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private bool CanAddNewRow()
        {
            // 检查是否有任何未完成的行
            return !Templates.Any(p => 
                string.IsNullOrWhiteSpace(p.Name) || 
                string.IsNullOrWhiteSpace(p.Prompt));
        }

        private void SaveTemplatesButton_Click(object sender, RoutedEventArgs e)
        {
            SaveTemplates();
            MessageBox.Show(Properties.Resources.模板已保存, Properties.Resources.提示, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Disables both buttons and shows progress, builds the prompt, awaits the model, strips a
        /// json code fence, parses and previews the table. Any failure, from empty input to a bad
        /// reply, goes to the error dialog; the finally block re-enables only GenerateButton, so
        /// InsertToWordButton stays off unless this run succeeded.
        /// </summary>
        private async Task GenerateTable()
        {
            try
            {
                // 使用 Dispatcher 确保在UI线程上更新控件
                Dispatcher.Invoke(() => 
                {
                    ProgressBar.Visibility = System.Windows.Visibility.Visible;
                    GenerateButton.IsEnabled = false;
                    InsertToWordButton.IsEnabled = false;
                });

                string inputText = InputTextBox.Text;
                if (string.IsNullOrWhiteSpace(inputText))
                {
                    // Thrown so the shared catch shows this message in the error dialog.
                    throw new Exception(Properties.Resources.请输入需要转换的文本);
                }

                // 构建提示词
                string prompt = new TablePromptBuilder()
                    .WithText(inputText)
                    .WithRequirement(RequirementTextBox.Text)
                    .Build();

                // 调用GenerateModelSeletor
                var response = await Globals.ThisAddIn.GenerateModelSeletor(prompt);
                
                // 清理响应文本 - 如果有Markdown代码块标记，则移除
                if (response.StartsWith("```json\n") && response.EndsWith("```"))
                {
                    // "```json\n" is 8 characters and "```" is 3, so Substring(8, Length - 11)
                    // keeps what lies between: for "```json\n{}\n```" (length 14) it yields the 3
                    // characters "{}\n". Any other fence form is passed through unchanged.
                    response = response.Substring(8, response.Length - 11); // 移除 ```json\n 和 ```
                }

                // 解析响应并生成表格
                currentResponse = System.Text.Json.JsonSerializer.Deserialize<TableResponse>(response);

                // 创建DataTable
                tableData = new DataTable();
                // Each header becomes a string column; a repeated header name makes Columns.Add
                // throw, which ends in the error dialog.
                foreach (var header in currentResponse.Headers)
                {
                    tableData.Columns.Add(header);
                }
                foreach (var row in currentResponse.Rows)
                {
                    // The string array serves as the row's value array: a shorter row leaves its
                    // remaining cells empty, a longer one makes Rows.Add throw.
                    tableData.Rows.Add(row);
                }

                // 设置DataGrid的数据源
                PreviewDataGrid.ItemsSource = tableData.DefaultView;
                // Enabled only once the preview is built, so insertion always follows a reply that
                // parsed completely.
                InsertToWordButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                await ShowErrorDialog(Properties.Resources.生成表格失败, ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, hiding progress and allowing another attempt.
                Dispatcher.Invoke(() => 
                {
                    ProgressBar.Visibility = System.Windows.Visibility.Collapsed;
                    GenerateButton.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// GenerateTable catches its own exceptions, so none escape this async void handler.
        /// </summary>
        private async void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            await GenerateTable();
        }

        private async void InsertToWordButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var doc = Globals.ThisAddIn.Application.ActiveDocument;
                if (doc == null)
                {
                    throw new Exception(Properties.Resources.未找到活动的Word文档);
                }

                // 获取当前选择范围
                var selection = Globals.ThisAddIn.Application.Selection;
                // The table is added at the selection's range with Rows.Length + 1 rows, the extra
                // one for headers, and Headers.Length columns.
                var range = selection.Range; // 获取选择范围

                // 在当前选择范围插入表格
                var wordTable = doc.Tables.Add(range, 
                    currentResponse.Rows.Length + 1, 
                    currentResponse.Headers.Length,
                    Word.WdDefaultTableBehavior.wdWord9TableBehavior,
                    Word.WdAutoFitBehavior.wdAutoFitContent);

                // 设置表格样式
                wordTable.Borders.Enable = 1;
                // The style is chosen by its localized name; a name the running Word does not know
                // makes set_Style throw, which lands in the error dialog.
                wordTable.set_Style("网格型");

                // 插入表头
                for (int i = 0; i < currentResponse.Headers.Length; i++)
                {
                    // Word cells are 1-based, so header i goes to row 1, column i + 1.
                    wordTable.Cell(1, i + 1).Range.Text = currentResponse.Headers[i];
                }

                // 设置标题行格式
                wordTable.Rows[1].Range.Bold = 1;
                // Row 1 is formatted after its text is filled, bold and centred.
                wordTable.Rows[1].Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;

                // 插入数据
                for (int row = 0; row < currentResponse.Rows.Length; row++)
                {
                    // Each data row is bounded by its own length; reply row r lands in table row r
                    // + 2 because row 1 holds headers, so row 0, column 0 goes to Cell(2, 1).
                    for (int col = 0; col < currentResponse.Rows[row].Length; col++)
                    {
                        wordTable.Cell(row + 2, col + 1).Range.Text = currentResponse.Rows[row][col];
                    }
                }

                // 自动调整列宽
                wordTable.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitContent);

                // Reached only after every cell is written; any COM error on the way skips it for
                // the error dialog.
                await ShowSuccessDialog(Properties.Resources.插入成功, Properties.Resources.表格已成功插入到Word文档中);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog(Properties.Resources.插入表格失败, ex.Message);
            }
        }

        /// <summary>
        /// Builds a title, message and OK-button panel and shows it in the DialogHost named
        /// "MainDialogHost", which has to exist in the window's XAML; the task completes when the
        /// button's CloseDialogCommand closes the dialog.
        /// </summary>
        private async Task ShowErrorDialog(string title, string message)
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                Style = (Style)FindResource("MaterialDesignHeadline6TextBlock"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new Button
            {
                Content = Properties.Resources.确定,
                Style = (Style)FindResource("MaterialDesignFlatButton"),
                Command = MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand,
                Margin = new Thickness(0, 16, 0, 0)
            });

            await DialogHost.Show(panel, "MainDialogHost");
        }

        /// <summary>
        /// Same layout and host as ShowErrorDialog; only the caller's title and message differ.
        /// </summary>
        private async Task ShowSuccessDialog(string title, string message)
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                Style = (Style)FindResource("MaterialDesignHeadline6TextBlock"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new Button
            {
                Content = Properties.Resources.确定,
                Style = (Style)FindResource("MaterialDesignFlatButton"),
                Command = MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand,
                Margin = new Thickness(0, 16, 0, 0)
            });

            await DialogHost.Show(panel, "MainDialogHost");
        }

        /// <summary>
        /// Shape of the model's JSON reply: Rows is jagged, one string array per table row, indexed
        /// alongside Headers.
        /// </summary>
        private class TableResponse
        {
            [JsonPropertyName("headers")]
            public string[] Headers { get; set; }
            
            [JsonPropertyName("rows")]
            public string[][] Rows { get; set; }
        }

        /// <summary>
        /// Collects the source text and a list of extra requirements through chained With calls;
        /// Build renders them after the fixed instructions.
        /// </summary>
        public class TablePromptBuilder
        {
            private readonly StringBuilder promptBuilder;
            private readonly List<string> requirements;
            private string sourceText;

            public TablePromptBuilder()
            {
                promptBuilder = new StringBuilder();
                requirements = new List<string>();
            }

            public TablePromptBuilder WithText(string text)
            {
                this.sourceText = text;
                return this;
            }

            public TablePromptBuilder WithColumns(params string[] columns)
            {
                if (columns != null && columns.Length > 0)
                {
                    // Column names are joined with "、"; a null or empty list adds nothing.
                    requirements.Add(Properties.Resources.必须包含以下列 + string.Join("、", columns));
                }
                return this;
            }

            public TablePromptBuilder WithDataFormat(string format)
            {
                requirements.Add(Properties.Resources.数据格式要求 + format);
                return this;
            }

            /// <summary>
            /// Added verbatim, with no check for empty text.
            /// </summary>
            public TablePromptBuilder WithRequirement(string requirement)
            {
                requirements.Add(requirement);
                return this;
            }

            public string Build()
            {
                // Clearing first means calling Build twice returns the same text rather than a
                // doubled prompt.
                promptBuilder.Clear();

                // 添加基础指令
                promptBuilder.AppendLine(Properties.Resources.请仔细分析以下文本并将其转换为结构化的表格数据请以JSON输出结果);
                promptBuilder.AppendLine();

                // 添加要求
                promptBuilder.AppendLine(Properties.Resources.要求);
                promptBuilder.AppendLine(Properties.Resources._1表格必须是JSON格式不要包含任何其他文字);
                promptBuilder.AppendLine(Properties.Resources._2JSON必须包含两个主要字段Headers列名数组和Rows数据行数组);
                promptBuilder.AppendLine(Properties.Resources._3如果有特定列必须严格按照指定的列名);
                promptBuilder.AppendLine(Properties.Resources._4提取的数据必须准确完整);
                promptBuilder.AppendLine(Properties.Resources._5缺失的数据用NA表示);
                
                // 添加自定义要求
                if (requirements.Count > 0)
                {
                    // Five fixed rules come before these, so extra requirements continue at 6: two
                    // of them become "6." and "7.".
                    for (int i = 0; i < requirements.Count; i++)
                    {
                        promptBuilder.AppendLine($"{6 + i}. {requirements[i]}");
                    }
                }

                // 添加返回格式
                promptBuilder.AppendLine();
                promptBuilder.AppendLine(Properties.Resources.返回格式示例);
                // The sample uses lowercase "headers" and "rows", matching the JsonPropertyName
                // attributes that TableResponse is parsed with.
                promptBuilder.AppendLine("{\n    \"headers\": [\"列1\", \"列2\", \"列3\"],\n    \"rows\": [\n        [\"数据1\", \"数据2\", \"数据3\"],\n        [\"数据4\", \"数据5\", \"数据6\"]\n    ]\n}");

                // 添加源文本
                promptBuilder.AppendLine();
                promptBuilder.AppendLine(Properties.Resources.需要分析的文本);
                // The source text comes last, after all instructions and the format sample.
                promptBuilder.AppendLine(sourceText);

                return promptBuilder.ToString();
            }
        }
    }

    /// <summary>
    /// Persisted by Newtonsoft.Json through its public Name and Prompt; each setter raises
    /// PropertyChanged so bound grid cells refresh when values are set in code.
    /// </summary>
    public class TableTemplate : INotifyPropertyChanged
    {
        private string _name;
        private string _prompt;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Prompt
        {
            get => _prompt;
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
