/*
 * Lets the user edit two sets of one-click prompts and saves them. The first set is four fixed
 * slots, C1 to C4, whose prompt, label and function are kept in AppConfig. The second is an
 * open-ended list of custom prompts, shown in a DataGrid and stored as indented JSON under the
 * local application data folder. The constructor loads both stores into the controls. Save writes
 * them back, turning each function's display label into a short code (and back again on load),
 * then tells the ribbon to refresh. CustomPrompt is the grid's row model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.IO;
using System.Runtime.CompilerServices;
using WordOllama.lib;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;

namespace WordOllama.NewUI
{
    public partial class CustomPromptUI : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing list for the grid; it is replaced as a whole on load and then edited in place by
        /// Add and Delete.
        /// </summary>
        private ObservableCollection<CustomPrompt> _customPrompts;
        public ObservableCollection<CustomPrompt> CustomPrompts
        {
            get { return _customPrompts; }
            set
            {
                _customPrompts = value;
                OnPropertyChanged(nameof(CustomPrompts));
            }
        }

        /// <summary>
        /// Display labels offered for each row's function; GetTransformedFunction maps each one to
        /// a short code for storage.
        /// </summary>
        public List<string> FunctionOptions { get; } = new List<string> { "插入", "插入并对比", "批注" };

        /// <summary>
        /// JSON file for the grid rows, resolved under the per-user local application data folder
        /// in a WordOllama subfolder.
        /// </summary>
        private string jsonFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama", "OneClickCustomPrompts.json");
        /// <summary>
        /// Dispatcher operations queued by the length helper that have not finished yet; each one
        /// removes itself when it completes.
        /// </summary>
        private List<DispatcherOperation> _pendingOperations = new List<DispatcherOperation>();

        public CustomPromptUI()
        {
            InitializeComponent();
            // Order matters: InitializeControls hands CustomPrompts to the grid, so the list must
            // be loaded first.
            LoadCustomPrompts();
            InitializeControls();
            // Set after loading so that bindings to FunctionOptions and CustomPrompts see filled
            // values.
            DataContext = this;
            // Apply the current theme when the UI is opened.
            lib.ThemeManager.ApplyTheme(this.Resources);
        }

        private void LoadCustomPrompts()
        {
            // 读取用户一键自定义
            if (File.Exists(jsonFilePath))
            {
                // Entries are read as dynamic, so Name, Prompt and Function are taken by member
                // name. Stored codes go through GetOriginalFunction, so "InDiff" becomes its
                // display label and an unknown code is kept as it is.
                var existingPrompts = JsonConvert.DeserializeObject<List<dynamic>>(File.ReadAllText(jsonFilePath));
                CustomPrompts = new ObservableCollection<CustomPrompt>(existingPrompts.Select(prompt => new CustomPrompt
                {
                    Name = prompt.Name,
                    Prompt = prompt.Prompt,
                    Function = GetOriginalFunction((string)prompt.Function)
                }));
            }
            else
            {
                CustomPrompts = new ObservableCollection<CustomPrompt>();
            }

            // 如果文件中没有数据，则添加一个空行 
            if (CustomPrompts.Count == 0 || CustomPrompts.All(prompt => string.IsNullOrEmpty(prompt.Name) && string.IsNullOrEmpty(prompt.Prompt) && string.IsNullOrEmpty(prompt.Function)))
            {
                // Guarantees at least one editable row: a missing file, an empty array, or rows
                // whose three fields are all null or empty each end up with one blank row using
                // the default label.
                CustomPrompts.Add(new CustomPrompt { Name = "", Prompt = "", Function = "插入" });
            }
        }

        /// <summary>
        /// Inverse of GetTransformedFunction. Any value outside the three codes, including a label
        /// that is already in display form, comes back unchanged, so mapping a label twice does no
        /// harm.
        /// </summary>
        private string GetOriginalFunction(string transformedFunction)
        {
            switch (transformedFunction)
            {
                case "In": return "插入";
                case "InDiff": return "插入并对比";
                case "CM": return "批注";
                default: return transformedFunction;
            }
        }

        private void InitializeControls()
        {
            // 初始化C1到C4控件
            string[] controlPrefixes = new string[] { "C1", "C2", "C3", "C4" };

            // Each slot reads keys built from its prefix; for example, C2 reads C2_Prompt,
            // C2_label and C2_Funt. A control that FindName cannot locate is skipped.
            foreach (string prefix in controlPrefixes)
            {
                var promptTextBox = (TextBox)FindName(prefix + "_Prompt");
                var labelTextBox = (TextBox)FindName(prefix + "_Name");
                var functionComboBox = (ComboBox)FindName(prefix + "_Function");

                if (promptTextBox != null)
                {
                    promptTextBox.Text = AppConfig.Instance.GetSetting(prefix + "_Prompt").ToString();
                }
                if (labelTextBox != null)
                {
                    labelTextBox.Text = AppConfig.Instance.GetSetting(prefix + "_label").ToString();
                }
                if (functionComboBox != null)
                {
                    // The stored code is turned back into a label and compared with each
                    // ComboBoxItem's Content. If nothing matches, the combo box keeps whatever
                    // selection it already had.
                    string selectedFunc = GetOriginalFunction(AppConfig.Instance.GetSetting(prefix + "_Funt").ToString());
                    foreach (ComboBoxItem item in functionComboBox.Items)
                    {
                        if (item.Content.ToString() == selectedFunc)
                        {
                            functionComboBox.SelectedItem = item;
                            break;
                        }
                    }
                }
            }


            // The grid shows the same collection instance that Add and Delete change, so those
            // edits appear at once through ObservableCollection notifications.
            CustomDataGrid.ItemsSource = CustomPrompts;
        }


        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Both stores are written before the ribbon calls, so the ribbon refresh runs only
            // after the new values have been saved.
            SaveControls();
            SaveCustomPrompts();
            Globals.Ribbons.Ribbon1.ChangeRibbonLabels();
            Globals.Ribbons.Ribbon1.LoadCustomPrompts();  // 重新加载自定义提示词到ComboBox
            // Confirmation notice shown for 1000 ms.
            Globals.Ribbons.Ribbon1.ShowNotification("保存成功", 1000, System.Windows.Forms.ToolTipIcon.None);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The button sits inside a grid row, so its DataContext is that row's CustomPrompt.
            // Deleting the last row leaves the grid empty until the window is opened again.
            var promptToRemove = button.DataContext as CustomPrompt;
            if (promptToRemove != null)
            {
                var result = MessageBox.Show("确定要删除这一行吗？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    CustomPrompts.Remove(promptToRemove);
                }
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // New rows are refused while any existing row is incomplete, so Add never creates a
            // second blank row.
            if (CanAddNewRow())
            {
                CustomPrompts.Add(new CustomPrompt { Name = "", Prompt = "", Function = "插入" });
            }
            else
            {
                MessageBox.Show("请先填写完当前行再添加新行。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private bool CanAddNewRow()
        {
            // Only Name and Prompt are checked, and whitespace counts as empty; for example, rows
            // ("A","x") and ("","y") give false.
            return !CustomPrompts.Any(p => string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.Prompt));
        }



        private void SaveControls()
        {
            // 保存C1到C4控件
            string[] controlPrefixes = new string[] { "C1", "C2", "C3", "C4" };

            foreach (string prefix in controlPrefixes)
            {
                var promptTextBox = (TextBox)FindName(prefix + "_Prompt");
                var labelTextBox = (TextBox)FindName(prefix + "_Name");
                var functionComboBox = (ComboBox)FindName(prefix + "_Function");


                if (promptTextBox != null)
                {
                    AppConfig.Instance.SetSetting(prefix + "_Prompt", promptTextBox.Text);
                }
                if (labelTextBox != null)
                {
                    AppConfig.Instance.SetSetting(prefix + "_label", labelTextBox.Text);
                }
                // A combo box with no selection leaves the stored function setting untouched.
                // Otherwise its label is saved as a short code, so the insert-and-compare label
                // becomes "InDiff".
                if (functionComboBox != null && functionComboBox.SelectedItem != null)
                {
                    string func = ((ComboBoxItem)functionComboBox.SelectedItem).Content.ToString();
                    AppConfig.Instance.SetSetting(prefix + "_Funt", GetTransformedFunction(func));
                }
            }

            // Called once, after all four slots have been updated, for both the AppConfig store
            // and the add-in's settings manager.
            AppConfig.Save();
            Globals.ThisAddIn._settingsManager.SaveSettings();
        }

        private string GetTransformedFunction(string originalFunction)
        {
            switch (originalFunction)
            {
                case "插入": return "In";
                case "插入并对比": return "InDiff";
                case "批注": return "CM";
                default: return originalFunction;
            }
        }

        private void SaveCustomPrompts()
        {
            // A row is dropped only when all three fields are null or empty. Function is written
            // in short-code form through CustomPrompt.GetTransformedFunction, which uses the same
            // table as the window's own method.
            var json = JsonConvert.SerializeObject(CustomPrompts.Where(prompt => !string.IsNullOrEmpty(prompt.Name) || !string.IsNullOrEmpty(prompt.Prompt) || !string.IsNullOrEmpty(prompt.Function)).Select(prompt => new
            {
                Name = prompt.Name,
                Prompt = prompt.Prompt,
                Function = prompt.GetTransformedFunction()
            }).ToList(), Newtonsoft.Json.Formatting.Indented);
            // Creates the folder on first save; does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(jsonFilePath));
            // Overwrites the whole file, so rows deleted in the grid also disappear from disk.
            File.WriteAllText(jsonFilePath, json);
        }

        private void GetPromptTextLength_And_SetHelperText(object sender, TextChangedEventArgs e)
        {
            TextBox textBox;
            try
            {
                textBox = sender as TextBox;
                if (textBox != null)
                {
                    // On TextBox.TextChanged
                    var operation = textBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        // Shows the current character count of whichever text box raised the
                        // event.
                        HintAssist.SetHelperText(textBox, $"提示词长度: {textBox.Text.Length}");
                    }));

                    _pendingOperations.Add(operation);

                    // Takes the finished operation out of the pending list, so the list holds only
                    // operations still queued.
                    operation.Completed += (s, args) =>
                    {
                        _pendingOperations.Remove(operation);
                    };


                }
            }
            catch (Exception ex)
            {

                // Failures are only written to the console; the text box keeps working without the
                // helper text update.
                Console.WriteLine("在设置 HelperText 时发生错误: " + ex.Message);
            }
        }



        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name only when no argument is given; the property setters
        /// pass nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    /// <summary>
    /// Row model for the grid; each setter raises PropertyChanged even when the value has not
    /// changed.
    /// </summary>
    public class CustomPrompt : INotifyPropertyChanged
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

        /// <summary>
        /// New rows start with the insert label, so a fresh CustomPrompt always has a function.
        /// </summary>
        private string _function = "插入"; // 设置默认值为 "插入"
        public string Function
        {
            get { return _function; }
            set
            {
                _function = value;
                OnPropertyChanged(nameof(Function));
            }
        }

        /// <summary>
        /// Same label-to-code table as the window's GetTransformedFunction, applied to this row's
        /// Function; unknown values pass through unchanged.
        /// </summary>
        public string GetTransformedFunction()
        {
            switch (Function)
            {
                case "插入": return "In";
                case "插入并对比": return "InDiff";
                case "批注": return "CM";
                default: return Function;
            }
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
