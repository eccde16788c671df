/*
 * Runs a document agent on the active Word document from a written requirement, with an optional
 * pasted image, and shows its status, log, progress and result in this window. btnStart_Click does
 * two jobs: with no question pending it builds a fresh DocumentAgent, wires its events and awaits
 * ExecuteAsync; while the agent is waiting on a question, the same button sends the text box
 * contents back through SetUserResponse. The fields _isRunning, _isWaitingForResponse, _cts and
 * _pastedImageBase64 carry state between the button handlers and the agent events. The per-run
 * CancellationTokenSource is released by CancelAndDisposeCts, which is called from the run's
 * finally, the Cancel button and window close.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WordOllama.lib;
using WordOllama.Properties;
using WordOllama.Forms;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace WordOllama.NewUI
{
    public partial class AgentWindow : Window
    {
        /// <summary>
        /// Replaced by a new agent on each run and kept after the run ends; the reply path only
        /// uses it when it is non-null.
        /// </summary>
        private DocumentAgent _agent;
        /// <summary>
        /// Created per run; CancelAndDisposeCts swaps it to null, so only the first caller cancels
        /// and disposes it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Stays true for the whole awaited ExecuteAsync call, including while a question is
        /// pending, which blocks a second run.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// True from QuestionAsked until the user replies, cancels or a result arrives; while it is
        /// true the Start button acts as a reply button.
        /// </summary>
        private bool _isWaitingForResponse;
        /// <summary>
        /// PNG bytes of the last pasted image in base64, or null. This value persists across runs
        /// until it is cleared or replaced by another paste.
        /// </summary>
        private string _pastedImageBase64;

        public AgentWindow()
        {
            InitializeComponent();
            UpdateDocInfo();
        }

        /// <summary>
        /// Called once from the constructor. Any exception reading the document (for example from
        /// Word interop) only blanks the label, so the window still opens.
        /// </summary>
        private void UpdateDocInfo()
        {
            try
            {
                var doc = Globals.ThisAddIn.Application?.ActiveDocument;
                if (doc != null)
                {
                    lblDocInfo.Text = string.Format(WordOllama.Properties.Resources.Agent_DocInfo, doc.Name, doc.Paragraphs.Count);
                }
                else
                {
                    lblDocInfo.Text = WordOllama.Properties.Resources.Agent_NoDoc;
                }
            }
            catch
            {
                lblDocInfo.Text = "";
            }
        }

        // Paste image with Ctrl+V
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+V does not match. When the
            // clipboard has no image the key is left unhandled and the text box pastes text as
            // usual.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (ProcessClipboardImage())
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Returns true only after the image is encoded and shown; any exception returns false, so
        /// the key press falls through to a normal paste.
        /// </summary>
        private bool ProcessClipboardImage()
        {
            try
            {
                if (!Clipboard.ContainsImage()) return false;

                var bmp = Clipboard.GetImage();
                if (bmp == null) return false;

                // Convert BitmapSource to base64
                using (var ms = new System.IO.MemoryStream())
                {
                    // Whatever format the clipboard holds, the stored image is re-encoded as PNG.
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                    encoder.Save(ms);
                    _pastedImageBase64 = Convert.ToBase64String(ms.ToArray());
                }

                // Preview
                imgPreview.Source = bmp;
                imagePreviewBorder.Visibility = Visibility.Visible;
                lblImageInfo.Text = string.Format(WordOllama.Properties.Resources.Agent_ImageInfo, bmp.PixelWidth, bmp.PixelHeight);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clearing the field means the next run sends no image to the agent.
        /// </summary>
        private void btnClearImage_Click(object sender, RoutedEventArgs e)
        {
            _pastedImageBase64 = null;
            imgPreview.Source = null;
            imagePreviewBorder.Visibility = Visibility.Collapsed;
        }

        // Preset buttons
        private void Preset_Write_Click(object sender, RoutedEventArgs e) => txtRequirement.Text = WordOllama.Properties.Resources.Agent_PresetWriteText;
        private void Preset_Polish_Click(object sender, RoutedEventArgs e) => txtRequirement.Text = WordOllama.Properties.Resources.Agent_PresetPolishText;
        private void Preset_Format_Click(object sender, RoutedEventArgs e) => txtRequirement.Text = WordOllama.Properties.Resources.Agent_PresetFormatText;
        private void Preset_Review_Click(object sender, RoutedEventArgs e) => txtRequirement.Text = WordOllama.Properties.Resources.Agent_PresetReviewText;

        /// <summary>
        /// Handles both starting a run and answering the agent's question; the reply branch returns
        /// without touching _isRunning, because the earlier invocation is still awaiting
        /// ExecuteAsync and its finally does the cleanup.
        /// </summary>
        private async void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // 如果正在等待Agent的回答，则发送当前内容作为回复
            if (_isWaitingForResponse && _agent != null)
            {
                var response = txtRequirement.Text?.Trim() ?? "";
                _isWaitingForResponse = false;
                txtRequirement.Text = "";
                
                // 先更新UI状态
                btnStart.Content = WordOllama.Properties.Resources.Agent_BtnResponding;
                btnStart.IsEnabled = false;
                btnCancel.IsEnabled = true;
                lblStatus.Text = WordOllama.Properties.Resources.Agent_AnswerReceived;
                
                // 然后发送响应
                _agent.SetUserResponse(response);
                return;
            }

            // These checks come after the reply branch because _isRunning is still true while a
            // question is pending.
            if (string.IsNullOrWhiteSpace(txtRequirement.Text)) return;
            if (_isRunning) return;

            _isRunning = true;
            _cts = new CancellationTokenSource();
            // The token is taken now, because Cancel may drop _cts while the tools are loading.
            var token = _cts.Token;
            btnStart.IsEnabled = false;
            btnCancel.IsEnabled = true;
            lstLog.Items.Clear();
            txtFinalResult.Text = "";
            progressBar.Value = 0;

            // Task.Run keeps MCP loading and connecting off the UI thread; the await resumes on
            // the UI thread before controls are touched again.
            var mcpManager = await Task.Run(() => McpToolManager.LoadConfigAndConnectAsync());
            // The image goes to the agent through a static property, so the finally block clears
            // it for the next run.
            DocumentAgent.PendingImageBase64 = _pastedImageBase64;

            // The first delegate is plain chat and ignores the token; the second passes tools and
            // the token to the tool-calling chat.
            _agent = new DocumentAgent(
                async (chatHistory, ct) =>
                {
                    return await Globals.ThisAddIn.GenerateModelSeletorChat(chatHistory);
                },
                async (chatHistory, tools, ct) =>
                {
                    return await Globals.ThisAddIn.GenerateModelSeletorChatWithTools(chatHistory, tools, ct);
                }
            );

            _agent.MaxIterations = SharedSettings.AgentMaxIterations;

            // Inject MCP manager if any servers are configured
            if (mcpManager.ServerCount > 0)
            {
                _agent.SetMcpManager(mcpManager);
            }

            // Check for checkpoint resume
            bool isResuming = false;
            // If the user says yes and loading succeeds, the saved requirement replaces the typed
            // text and the run resumes; if loading fails, it starts fresh with the typed text.
            if (DocumentAgent.HasCheckpoint())
            {
                var resumeResult = MessageBox.Show(
                    WordOllama.Properties.Resources.Agent_CheckpointPrompt,
                    WordOllama.Properties.Resources.Agent_CheckpointTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (resumeResult == MessageBoxResult.Yes)
                {
                    if (_agent.TryLoadCheckpoint(out string requirement))
                    {
                        txtRequirement.Text = requirement;
                        isResuming = true;
                        lstLog.Items.Add(WordOllama.Properties.Resources.Agent_CheckpointResumeLog);
                    }
                }
            }

            ShowAgentNotification(WordOllama.Properties.Resources.Agent_NotifStart, 2000);


            // Wire up events
            _agent.PlanReady += plan =>
            {
                // Either ConfirmPlan or RejectPlan is called; when the prompt is turned off the
                // plan is confirmed without asking.
                Dispatcher.Invoke(() =>
                {
                    // Should we prompt?
                    if (!ConfirmationManager.ShouldPrompt("plan_confirmation"))
                    {
                        _agent.ConfirmPlan();
                        return;
                    }

                    var dialog = new ConfirmationDialog(
                        string.Format(WordOllama.Properties.Resources.Agent_PlanPrompt, plan),
                        WordOllama.Properties.Resources.Agent_PlanTitle,
                        "plan_confirmation");
                    if (dialog.ShowDialog() == true)
                    {
                        _agent.ConfirmPlan();
                    }
                    else
                    {
                        _agent.RejectPlan();
                    }
                });
            };

            _agent.StatusChanged += msg => Dispatcher.Invoke(() => lblStatus.Text = msg);
            _agent.LogEntry += msg => Dispatcher.Invoke(() =>
            {
                lstLog.Items.Add(msg);
                // Keeps the newest entry visible.
                lstLog.ScrollIntoView(lstLog.Items[lstLog.Items.Count - 1]);
            });
            // Converts progress to the bar's 0 to 100 range, for example 3 of 12 steps gives 25.
            // With unlimited rounds the total is 0 and the bar is left as it is.
            _agent.ProgressChanged += (current, total) =>
                Dispatcher.Invoke(() => { if (total > 0) progressBar.Value = (double)current / total * 100; });

            // The diff dialog opens only when there are changes and the diff_review prompt is
            // still enabled; a yes opens DiffReviewWindow modally on the same agent.
            _agent.ResultReady += summary =>
            {
                Dispatcher.Invoke(() =>
                {
                    txtFinalResult.Text = WordOllama.Properties.Resources.Agent_ResultPrefix + summary;
                    ShowAgentNotification(WordOllama.Properties.Resources.Agent_NotifDone, 3000);
                    btnStart.Content = WordOllama.Properties.Resources.Agent_WindowStart;

                    // Ask user to review diff
                    _isWaitingForResponse = false;
                    if (_agent.DiffChanges != null && _agent.DiffChanges.Count > 0
                        && ConfirmationManager.ShouldPrompt("diff_review"))
                    {
                        var dialog = new ConfirmationDialog(
                            string.Format(WordOllama.Properties.Resources.Agent_DiffPrompt, _agent.DiffChanges.Count),
                            WordOllama.Properties.Resources.Agent_DiffTitle,
                            "diff_review");
                        if (dialog.ShowDialog() == true)
                        {
                            var diffWindow = new DiffReviewWindow(_agent, _agent.DiffChanges);
                            diffWindow.ShowDialog();
                        }
                    }
                });
            };

            // Re-enables Start as a reply button and disables Cancel while the run stays marked as
            // running.
            _agent.QuestionAsked += question =>
            {
                Dispatcher.Invoke(() =>
                {
                    _isWaitingForResponse = true;
                    lblStatus.Text = WordOllama.Properties.Resources.Agent_StatusWaiting;
                    txtFinalResult.Text = string.Format(WordOllama.Properties.Resources.Agent_WindowAsk, question);
                    btnStart.Content = WordOllama.Properties.Resources.Agent_WindowRespond;
                    btnStart.IsEnabled = true;
                    btnCancel.IsEnabled = false;
                    // 保持运行状态，等待用户通过按钮回复
                });
            };

            try
            {
                await _agent.ExecuteAsync(txtRequirement.Text, token, isResuming);
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = WordOllama.Properties.Resources.Agent_WindowCancelled;
                ShowAgentNotification(WordOllama.Properties.Resources.Agent_NotifCancelled, 2000);
                _isWaitingForResponse = false;
                btnStart.Content = WordOllama.Properties.Resources.Agent_WindowStart;
                _agent?.SetUserResponse(WordOllama.Properties.Resources.Agent_CancelResponse);
            }
            catch (Exception ex)
            {
                lblStatus.Text = string.Format(WordOllama.Properties.Resources.Agent_WindowError, ex.Message);
            }
            finally
            {
                // Clears only the static hand-off; _pastedImageBase64 and its preview stay for the
                // next run.
                DocumentAgent.PendingImageBase64 = null;
                _isRunning = false;
                btnStart.IsEnabled = true;
                btnCancel.IsEnabled = false;
                CancelAndDisposeCts();
            }
        }

        // "不显示 Agent 通知" in the settings turns off every notification of the agent's run.
        private static void ShowAgentNotification(string message, int timeoutMs)
        {
            // The timeout is in milliseconds, for example 2000 on start and 3000 on completion.
            if (!SharedSettings.SuppressAgentNotifications) Globals.Ribbons.Ribbon1.ShowNotification(message, timeoutMs);
        }

        /// <summary>
        /// Cancelling the token makes ExecuteAsync end; the button reset happens in the run's
        /// finally, not here.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelAndDisposeCts();
            lblStatus.Text = WordOllama.Properties.Resources.Agent_Stopping;
        }

        private void CancelAndDisposeCts()
        {
            // The exchange takes the source and nulls the field in one step, so calls from Cancel,
            // finally and OnClosed in any order cancel and dispose it once, and later calls return
            // here.
            var cts = Interlocked.Exchange(ref _cts, null);
            if (cts == null)
            {
                return;
            }

            // Cancel can throw if a registered callback throws; the exception is swallowed and
            // Dispose still runs.
            try
            {
                cts.Cancel();
            }
            catch
            {
            }
            finally
            {
                cts.Dispose();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing the window cancels any run still in progress.
            CancelAndDisposeCts();
            base.OnClosed(e);
        }
    }
}
