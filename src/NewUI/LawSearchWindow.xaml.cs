/*
 * Looks up one law article over HTTP. The search handler checks both text boxes, normalises the
 * article number through FormatArticleNumber and NumberToChinese, builds the query URL and parses
 * the JSON reply into at most one LawArticle in the bound collection. The status label reports
 * progress, failures and copy confirmations. Copy handlers turn results into clipboard text, and
 * ShowCopyHint briefly overwrites the status. The search button stays disabled while a request
 * runs and is re-enabled in the finally block.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WordOllama.NewUI
{
    public partial class LawSearchWindow : Window
    {
        /// <summary>
        /// Static, so every window instance and every search share one client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private const string ApiBase = "https://lawapi.example";
        /// <summary>
        /// Bound as the list's ItemsSource in the constructor and cleared at the start of each
        /// search, so it holds zero or one article; copy-all reads it.
        /// </summary>
        private readonly ObservableCollection<LawArticle> _results =
            new ObservableCollection<LawArticle>();

        public LawSearchWindow()
        {
            InitializeComponent();
            WordOllama.lib.ThemeManager.ApplyTheme(Resources);
            resultsPanel.ItemsSource = _results;
            txtLawName.Focus();
        }

        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in either box runs the same search; marking it handled stops the key from
                // routing further.
                BtnSearch_Click(sender, e);
                e.Handled = true;
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            var lawName = txtLawName.Text?.Trim();
            var articleNum = txtArticleNum.Text?.Trim();

            // Trim runs first, so whitespace-only input counts as empty; the method then returns
            // without touching the status.
            if (string.IsNullOrEmpty(lawName) || string.IsNullOrEmpty(articleNum))
                return;

            var formattedNum = FormatArticleNumber(articleNum);

            // Both values are escaped; with article input "12" the article parameter carries
            // "第十二条".
            var url = ApiBase + "/api/article?"
                + "law=" + Uri.EscapeDataString(lawName)
                + "&article=" + Uri.EscapeDataString(formattedNum);

            var queryLabel = $"法条：{lawName} {formattedNum}";

            btnSearch.IsEnabled = false;
            lblStatus.Text = "查询中，请稍候...";
            // Cleared before the request, so any failure below leaves the list empty.
            _results.Clear();

            try
            {
                // A network failure or a non-success status throws here and is shown by the catch
                // block.
                var resp = await _httpClient.GetStringAsync(url);
                var json = JObject.Parse(resp);

                // Any "error" key wins over "data"; the early return still passes through finally,
                // so the button comes back.
                if (json["error"] != null)
                {
                    lblStatus.Text = $"查询失败：{json["error"]}";
                    return;
                }

                // "data" must be a JSON object; a missing key, an array or a string all take the
                // not-found branch.
                var dataToken = json["data"] as JObject;
                if (dataToken != null)
                {
                    // The law name falls back from data.law_name to the top-level law_name, then
                    // to an empty string; every field defaults to "".
                    var lawNameStr = json["law_name"]?.ToString();
                    _results.Add(new LawArticle
                    {
                        LawName = dataToken["law_name"]?.ToString() ?? lawNameStr ?? "",
                        ArticleNumber = dataToken["article_number"]?.ToString() ?? "",
                        Content = dataToken["content"]?.ToString() ?? "",
                        Category = dataToken["category"]?.ToString() ?? ""
                    });

                    lblStatus.Text = $"查询成功 ({queryLabel})";
                }
                else
                {
                    lblStatus.Text = $"未找到相关内容 ({queryLabel})";
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = $"请求失败：{ex.Message}";
            }
            finally
            {
                btnSearch.IsEnabled = true;
            }
        }

        /// <summary>
        /// 将输入的法条编号标准化为"第X条"格式。
        /// 输入中含有阿拉伯数字时，取第一段数字转为中文数字，
        /// 否则补齐缺少的"第"和"条"。
        /// </summary>
        private string FormatArticleNumber(string input)
        {
            input = input.Trim();

            // 含数字：先提取数字部分，再转中文
            var numMatch = System.Text.RegularExpressions.Regex.Match(input, @"\d+");
            // Only the first run of digits is used: "12" gives "第十二条", "3-1" gives "第三条". A run
            // too long for int fails TryParse and stays in digits.
            if (numMatch.Success)
            {
                // Numbers past 9999, which NumberToChinese does not reach, are kept in digits.
                if (!int.TryParse(numMatch.Value, out int number) || number > 9999)
                    return "第" + numMatch.Value + "条";
                return "第" + NumberToChinese(number) + "条";
            }

            // 已包含"第"和"条"的则保持原样
            if (!input.StartsWith("第"))
                input = "第" + input;

            // Input without digits only gets the missing affixes: "十二" becomes "第十二条", "第三"
            // becomes "第三条".
            if (!input.EndsWith("条"))
                input = input + "条";

            return input;
        }

        /// <summary>
        /// Handles up to four digits, since units has four entries; the caller keeps the value at
        /// 9999 or below.
        /// </summary>
        private static string NumberToChinese(int number)
        {
            if (number == 0) return "零";

            string[] digits = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
            string[] units = { "", "十", "百", "千" };

            string result = "";
            string s = number.ToString();
            int len = s.Length;

            for (int i = 0; i < len; i++)
            {
                int digit = s[i] - '0';
                int pos = len - 1 - i;

                if (digit == 0)
                {
                    // A zero is written only when the next digit is non-zero, so runs of zeros
                    // collapse and trailing zeros vanish: 1005 gives "一千零五", 1050 gives "一千零五十",
                    // 100 gives "一百".
                    if (i < len - 1 && s[i + 1] != '0')
                        result += "零";
                    continue;
                }

                // The leading "一" is dropped only for two-digit numbers: 12 gives "十二", but 112
                // gives "一百一十二".
                if (digit == 1 && pos == 1 && len == 2)
                {
                    result += units[pos];
                    continue;
                }

                result += digits[digit] + units[pos];
            }

            return result;
        }

        private void CopySingle_Click(object sender, RoutedEventArgs e)
        {
            // Expects the clicked element's Tag to hold the article; any other sender does
            // nothing.
            if (sender is FrameworkElement fe && fe.Tag is LawArticle article)
            {
                Clipboard.SetText(FormatArticle(article));
                ShowCopyHint(article.ArticleNumber);
            }
        }

        private void BtnCopyAll_Click(object sender, RoutedEventArgs e)
        {
            if (_results.Count == 0)
            {
                lblStatus.Text = "没有可复制的结果";
                return;
            }

            // Articles are separated by a "---" line with a blank line on each side.
            Clipboard.SetText(string.Join("\n\n---\n\n", _results.Select(FormatArticle)));
            lblStatus.Text = $"✅ 已复制 {_results.Count} 条法条到剪贴板";
        }

        private string FormatArticle(LawArticle article)
        {
            // Category is left out of the copied text.
            return $"【{article.LawName}】{article.ArticleNumber}\n{article.Content}";
        }

        private void ShowCopyHint(string articleNumber)
        {
            // Restored after two seconds, unless a status was set in between, such as a new
            // search result.
            string orig = lblStatus.Text;
            string hint = $"✅ 已复制：{articleNumber}";
            lblStatus.Text = hint;

            Dispatcher.InvokeAsync(async () =>
            {
                await System.Threading.Tasks.Task.Delay(2000);
                if (lblStatus.Text == hint)
                    lblStatus.Text = orig;
            });
        }
    }

    /// <summary>
    /// One search result, filled once through an object initializer; it raises no change
    /// notifications.
    /// </summary>
    public class LawArticle
    {
        public string LawName { get; set; }
        public string ArticleNumber { get; set; }
        public string Content { get; set; }
        public string Category { get; set; }

        /// <summary>
        /// Lets the view hide the category element when Category is null or empty.
        /// </summary>
        public System.Windows.Visibility CategoryVisibility =>
            string.IsNullOrEmpty(Category) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
}
