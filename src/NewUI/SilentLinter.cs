/*
 * Reviews recently edited Word paragraphs in the background. A WinForms timer tick reads the
 * active document and compares up to 31 paragraphs around the cursor against a per-index snapshot
 * of trimmed text. At most five changed paragraphs go to the model callback with a Chinese review
 * prompt, and the reply is logged to the task pane. Start takes the baseline snapshot and starts
 * the timer, and Stop halts it. The snapshot is shared state, retaken at each review, and a
 * semaphore keeps a second review from starting while one awaits the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Word;
using WordOllama.lib;

namespace WordOllama.NewUI
{
    /// <summary>
    /// 静默文档审查器 - 在后台定时检查光标附近变更的段落，自动审查错别字、语法和格式问题
    /// </summary>
    public class SilentLinter
    {
        private readonly Microsoft.Office.Interop.Word.Application _app;
        /// <summary>
        /// Takes the full prompt and returns the model's reply text. It is awaited once per review.
        /// </summary>
        private readonly Func<string, Task<string>> _smallModelCall;
        /// <summary>
        /// Invoked only when the reply reports issues, so a clean review does not bring the pane
        /// forward.
        /// </summary>
        private readonly Action _showPane;
        private AgentTaskPaneUI _taskPane;

        // 启用/禁用
        public bool IsEnabled { get; private set; } = false;

        // 段落快照：index -> text（按段落号记录）
        private Dictionary<int, string> _snapshotByIndex = new Dictionary<int, string>();
        // Set once a snapshot has been read from a document, even an empty one.
        private bool _hasSnapshot;

        // 边界状态标记
        private DateTime _lastInspection = DateTime.MinValue;
        /// <summary>
        /// With a count of 1 and WaitAsync(0), a review that arrives while another is running
        /// returns at once instead of queueing behind it.
        /// </summary>
        private readonly SemaphoreSlim _inspectionLock = new SemaphoreSlim(1, 1);
        private readonly System.Windows.Forms.Timer _reviewTimer;

        public SilentLinter(Microsoft.Office.Interop.Word.Application app, Func<string, Task<string>> smallModelCall, AgentTaskPaneUI taskPane = null, Action showPane = null)
        {
            _app = app;
            _smallModelCall = smallModelCall;
            _taskPane = taskPane;
            _showPane = showPane;
            // The interval is not set here. Start calls ApplyInterval before starting the timer.
            _reviewTimer = new System.Windows.Forms.Timer();
            _reviewTimer.Tick += OnTimerTick;
        }

        public void SetTaskPane(AgentTaskPaneUI taskPane)
        {
            _taskPane = taskPane;
        }

        /// <summary>
        /// 启动静默审查
        /// </summary>
        public void Start()
        {
            IsEnabled = true;

            // 捕获初始快照，作为后续比较的基准
            try
            {
                // Until a snapshot is read from a document FindChangedParagraphs reports nothing.
                // The snapshot is otherwise retaken at a review and when Word's active document
                // changes.
                CaptureSnapshot();
            }
            catch
            {
                // 初始快照失败不影响静默审查启动
            }

            ApplyInterval();
            _reviewTimer.Start();
        }

        /// <summary>
        /// 停止静默审查
        /// </summary>
        public void Stop()
        {
            // An in-flight review checked IsEnabled only on entry, so it can still post its result
            // after Stop.
            IsEnabled = false;
            _reviewTimer.Stop();
        }

        public void ApplyInterval()
        {
            // Values under 3 are raised to 3 seconds. For example, a setting of 1 gives 3000 ms
            // and a setting of 10 gives 10000 ms.
            int interval = Math.Max(3, AppConfig.Instance.LinterDebounceSeconds);
            _reviewTimer.Interval = interval * 1000;
        }

        private async void OnTimerTick(object sender, EventArgs e)
        {
            if (!IsEnabled) return;

            Document doc;
            try
            {
                doc = _app.ActiveDocument;
            }
            catch
            {
                // 没有打开的文档
                return;
            }
            if (doc == null) return;

            await ReviewChangedParagraphsAsync(doc);
        }

        public void CaptureSnapshot()
        {
            // Clearing first means that if no document is read, _hasSnapshot stays false and
            // FindChangedParagraphs reports nothing.
            _snapshotByIndex.Clear();
            _hasSnapshot = false;
            try
            {
                var doc = _app.ActiveDocument;
                if (doc == null) return;
                _hasSnapshot = true;

                int paraCount = doc.Paragraphs.Count;
                // Word paragraphs are numbered from 1, and the keys keep that numbering. Changes
                // are matched by position, so after a paragraph is inserted above, each shifted
                // paragraph whose text differs from what stood at its new index counts as changed.
                for (int i = 1; i <= paraCount; i++)
                {
                    Range pr = null;
                    try
                    {
                        pr = doc.Paragraphs[i].Range;
                        // Text is trimmed and blank paragraphs are not stored, so edits to leading
                        // or trailing whitespace alone never count as changes.
                        string text = pr.Text?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(text))
                        {
                            _snapshotByIndex[i] = text;
                        }
                    }
                    finally
                    {
                        // Sits in finally, so each paragraph's range goes through ReleaseCom even
                        // when reading its text throws.
                        ComHelper.ReleaseCom(ref pr);
                    }
                }
            }
            catch
            {
                // 快照失败不影响
            }
        }

        public async Task ReviewChangedParagraphsAsync(Document doc)
        {
            if (!IsEnabled) return;

            // This is a second time gate on top of the timer and also applies to direct callers.
            // With a 5 s setting, a call 3 s after the last one returns here.
            int debounceSec = Math.Max(3, AppConfig.Instance.LinterDebounceSeconds);
            if (DateTime.Now - _lastInspection < TimeSpan.FromSeconds(debounceSec)) return;
            // The stamp is set before the lock check, so a call refused by the lock still pushes
            // back the next allowed review.
            _lastInspection = DateTime.Now;

            // 防止重入
            if (!await _inspectionLock.WaitAsync(0)) return;

            Dictionary<int, string> previousSnapshot = null;
            try
            {
                // On an exception the earlier snapshot is put back, so the same paragraphs are
                // sent again on a later tick.
                var changedParagraphs = FindChangedParagraphs(doc);
                // Early returns inside the try still reach the finally that releases the lock.
                if (changedParagraphs.Count == 0) return;

                var sb = new StringBuilder();
                int count = 0;
                foreach (var para in changedParagraphs)
                {
                    // After the loop, count holds the number of paragraphs sent. With 8 changed
                    // paragraphs, 5 are sent and count is 5.
                    if (count >= 5) break;
                    sb.AppendLine($"[段落] {para}");
                    count++;
                }

                string changedText = sb.ToString().Trim();
                if (string.IsNullOrEmpty(changedText)) return;

                _taskPane?.StartAgentReply();
                // The log reports every changed paragraph found, not only the five or fewer sent.
                _taskPane?.AppendLog($"🔍 静默审查 {changedParagraphs.Count} 个变更段落...");

                // The prompt asks for a bare OK when nothing is wrong, and the check after the
                // call relies on that.
                string prompt = "你是一个中文文档审查助手。检查以下段落是否有明显的错别字、语法错误或格式问题。只输出有问题的地方，格式为「段落: 问题描述」。如果没有问题，只输出「OK」。\n\n" + changedText;

                // 更新快照: retaken before the model call, so edits made while it runs are reviewed
                // on a later tick; changed paragraphs beyond those sent stay out of it.
                previousSnapshot = new Dictionary<int, string>(_snapshotByIndex);
                CaptureSnapshot();
                // Snapshot entries are removed by text, matching any unsent changed paragraph, so
                // those paragraphs show up as new on the next tick. Any other paragraph with the
                // same text loses its entry too.
                foreach (var key in _snapshotByIndex.Where(kv => changedParagraphs.Skip(count).Contains(kv.Value)).Select(kv => kv.Key).ToList())
                    _snapshotByIndex.Remove(key);

                // The lock is held for the whole call, so ticks during it return at the lock or at
                // the time gate.
                string result = await _smallModelCall(prompt);

                // Only a trimmed reply of exactly "OK" counts as clean. "ok" or "OK." is reported
                // as issues.
                if (!string.IsNullOrWhiteSpace(result) && result.Trim() != "OK")
                {
                    _showPane?.Invoke();

                    _taskPane?.AppendLog($"⚠️ 发现问题：\n{result}");
                    _taskPane?.SetFinalMessage($"静默审查完成，发现 {CountIssues(result)} 个问题");
                }
                else
                {
                    _taskPane?.AppendLog($"✅ 静默审查通过，未发现问题。");
                    _taskPane?.SetFinalMessage($"静默审查通过");
                }
            }
            catch (Exception ex)
            {
                // previousSnapshot is set only once the prompt is built. A failure before that
                // point leaves the snapshot untouched anyway.
                if (previousSnapshot != null)
                {
                    _snapshotByIndex = previousSnapshot;
                    _hasSnapshot = true;
                }
                _taskPane?.AppendLog($"❌ 静默审查异常：{ex.Message}");
                _taskPane?.SetFinalMessage("静默审查异常");
            }
            finally
            {
                _inspectionLock.Release();
            }
        }

        private List<string> FindChangedParagraphs(Document doc)
        {
            var changed = new List<string>();
            try
            {
                int paraCount = doc.Paragraphs.Count;
                // With no snapshot, every paragraph would count as new, so nothing is reported. A
                // snapshot of an empty document counts, so text typed into it is reviewed.
                if (paraCount == 0 || !_hasSnapshot) return changed;

                // The binary search finds the first paragraph whose end lies past the selection
                // start, which is the paragraph holding the cursor. For example, with ends 10, 25
                // and 40 and the cursor at 30, mid=2 gives 25<=30, so left becomes 3 and midIdx is
                // 3. A cursor past the last paragraph gives paraCount.
                int midIdx = 1;
                try
                {
                    var sel = _app.Selection;
                    if (sel != null && sel.Range != null)
                    {
                        int cursorPos = sel.Range.Start;
                        int left = 1;
                        int right = paraCount;
                        while (left < right)
                        {
                            int mid = (left + right) / 2;
                            if (doc.Paragraphs[mid].Range.End <= cursorPos)
                            {
                                left = mid + 1;
                            }
                            else
                            {
                                right = mid;
                            }
                        }
                        midIdx = left;
                    }
                }
                catch
                {
                    // 光标定位失败回退为从第1段检查
                    midIdx = 1;
                }

                // The window covers up to 15 paragraphs on each side. For example, midIdx 10 in
                // 100 paragraphs checks 1..25, and midIdx 50 checks 35..65.
                int startIdx = Math.Max(1, midIdx - 15);
                int endIdx = Math.Min(paraCount, midIdx + 15);

                for (int i = startIdx; i <= endIdx; i++)
                {
                    string text = doc.Paragraphs[i].Range.Text?.Trim() ?? "";
                    // A paragraph emptied of text is skipped, so deletions down to nothing are
                    // never reported.
                    if (string.IsNullOrEmpty(text)) continue;

                    if (_snapshotByIndex.TryGetValue(i, out string snapText))
                    {
                        if (text != snapText)
                        {
                            changed.Add(text);
                        }
                    }
                    else
                    {
                        // 快照中不存在此段落（可能是新插入的段落）
                        changed.Add(text);
                    }
                }
            }
            catch
            {
                // 查找失败不影响
            }
            return changed;
        }

        private int CountIssues(string result)
        {
            if (string.IsNullOrEmpty(result)) return 0;
            // Counts lines holding an ASCII or full-width colon, matching the requested "段落: 问题"
            // format. "段落1: x\n段落2：y" gives 2, and any other line holding a colon counts as well.
            return result.Split('\n').Count(line => line.Contains(":") || line.Contains("："));
        }
    }
}
