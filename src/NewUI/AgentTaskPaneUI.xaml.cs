/*
 * Runs the chat pane for the document agent: the input box offers a slash-command and skill popup,
 * accepts pasted clipboard images and sends text. SendInput routes each message one of three ways:
 * as the answer to a pending agent question, as an interruption that cancels and restarts the
 * running task, or as a new task through ExecuteAgent. ExecuteAgent builds a fresh DocumentAgent
 * and wires its events to append ChatItem entries to the collection bound to chatPanel, always
 * marshalled onto the dispatcher. The handlers and the task share the running/waiting flags, the
 * cancellation source and the buffered thought/action strings, and the task's finally block resets
 * them only while its own token source is still current.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WordOllama.Properties;

namespace WordOllama.NewUI
{
    public partial class AgentTaskPaneUI : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Each entry is the typed command, the description shown beside it in the popup, and the
        /// tag that picks the case in ExecuteSlashCommand. The popup matches cmd by
        /// case-insensitive prefix, while SendInput and ExecuteSlashCommand match it exactly. A new
        /// entry does nothing unless the switch gets a matching case.
        /// </summary>
        private static readonly (string cmd, string desc, string tag)[] SlashCommands =
        {
            ("/clear",        "清空窗口",    "clear"),
            ("/newchat",      "新对话",      "newchat"),
            ("/refreshskills","重新加载技能", "refreshskills"),
        };

        /// <summary>
        /// Bound as chatPanel's ItemsSource, so it is only changed on the UI thread; the agent
        /// event handlers wrap their changes in Dispatcher.Invoke for that reason.
        /// </summary>
        private readonly ObservableCollection<ChatItem> _chatItems = new ObservableCollection<ChatItem>();
        /// <summary>
        /// A new instance replaces this on every ExecuteAgent call, and /newchat sets it to null,
        /// so callers check it before use.
        /// </summary>
        private WordOllama.lib.DocumentAgent _agent;
        private readonly WordOllama.lib.SkillManager _skillManager = new WordOllama.lib.SkillManager();
        private System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// Set by ExecuteAgent and used as its re-entry guard; SendInput reads it to decide whether
        /// new text interrupts a task.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Set by the QuestionAsked handler; while true, the next send is passed to SetUserResponse
        /// as the answer instead of starting a task.
        /// </summary>
        private bool _isWaitingForResponse;
        /// <summary>
        /// PNG bytes of the pasted clipboard image as Base64, or null when nothing is pasted;
        /// txtInput.Tag mirrors it.
        /// </summary>
        private string _pastedImageBase64;
        /// <summary>
        /// Index into commandList.Children of the highlighted popup row; -1 means nothing is
        /// highlighted.
        /// </summary>
        private int _selectedCommandIndex = -1;
        /// <summary>
        /// Numbers the completed steps shown in the chat and restarts at zero for each task and on
        /// /clear or /newchat.
        /// </summary>
        private int _stepCounter;
        /// <summary>
        /// A thought line waits here until its action and observation arrive, so the three can be
        /// shown as one step item.
        /// </summary>
        private string _bufferedThought;
        private string _bufferedAction;

        /// <summary>
        /// Serves both as the prefix a user may type and as the prefix of skill buttons' Tag, so
        /// click handlers can strip it to get the skill name.
        /// </summary>
        private const string SkillPrefix = "/skill:";

        /// <summary>
        /// Recomputed on each access as a WordAgentSkills folder under the user's Personal folder.
        /// </summary>
        private string SkillsRootPath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "WordAgentSkills");

        public AgentTaskPaneUI()
        {
            // Skills are loaded once here; only /refreshskills reloads them later.
            InitializeComponent();
            chatPanel.ItemsSource = _chatItems;
            _skillManager.LoadSkills(SkillsRootPath);
            ApplyTheme();
            // The theme is reapplied whenever ThemeManager raises ThemeChanged; ApplyTheme handles
            // being called from a non-UI thread.
            WordOllama.lib.ThemeManager.ThemeChanged += (s, args) => ApplyTheme();
        }

        private void ApplyTheme()
        {
            try
            {
                // ThemeChanged may be raised off the UI thread, so the call re-enters itself
                // synchronously on the dispatcher and returns.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(() => ApplyTheme());
                    return;
                }

                // Only the base light/dark theme is swapped and the rest of the palette is kept.
                // Only the exact value "Dark" selects the dark base; any other value gives Light.
                var theme = this.Resources.GetTheme();
                theme.SetBaseTheme(Forms.SharedSettings.themeType == "Dark"
                    ? MaterialDesignThemes.Wpf.BaseTheme.Dark
                    : MaterialDesignThemes.Wpf.BaseTheme.Light);
                this.Resources.SetTheme(theme);
            }
            catch
            {
                // theme overrides are optional
            }
        }

        #region Input Handling

        /// <summary>
        /// Preview runs before the TextBox's own key handling. Ctrl+V with an image on the
        /// clipboard shows the preview and is marked handled, so the TextBox never pastes. If the
        /// clipboard has no image, the key falls through to a normal text paste.
        /// </summary>
        private void TxtInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Intercept Ctrl+V BEFORE TextBox handles paste — for popup navigation AND image paste
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (System.Windows.Clipboard.ContainsImage())
                {
                    var image = System.Windows.Clipboard.GetImage();
                    if (image != null)
                    {
                        ShowPastePreview(image);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Up, Down and Enter are caught here as well as in TxtInput_KeyDown, because the
            // TextBox would otherwise use them for caret movement and newlines before the bubbling
            // event arrives.
            if (commandPopup.IsOpen)
            {
                if (e.Key == Key.Down)
                {
                    SelectNext(1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Up)
                {
                    SelectNext(-1);
                    e.Handled = true;
                    return;
                }
                // Intercept Enter BEFORE TextBox handles it (newline)
                if (e.Key == Key.Return && _selectedCommandIndex >= 0 && _selectedCommandIndex < commandList.Children.Count)
                {
                    // Raising Click sends keyboard selection through the same handler as a mouse
                    // click: CommandItem_Click for commands, SkillItem_Click for skills.
                    if (commandList.Children[_selectedCommandIndex] is System.Windows.Controls.Button btn)
                    {
                        btn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only reached for keys the preview handler left unhandled. Plain Enter is not handled
        /// here and stays with the TextBox.
        /// </summary>
        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Command popup keyboard navigation (fallback for non-Ctrl paths)
            if (commandPopup.IsOpen)
            {
                if (e.Key == Key.Down)
                {
                    SelectNext(1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Up)
                {
                    SelectNext(-1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Return && _selectedCommandIndex >= 0 && _selectedCommandIndex < commandList.Children.Count)
                {
                    if (commandList.Children[_selectedCommandIndex] is System.Windows.Controls.Button btn)
                    {
                        btn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Ctrl+Enter sends only when the popup branch above did not consume Enter for a
            // highlighted row.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                SendInput();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the highlight with wrap-around. With 3 rows, index 2 plus 1 wraps to 0, index 0
        /// minus 1 wraps to 2, and -1 plus 1 gives the first row.
        /// </summary>
        private void SelectNext(int direction)
        {
            int count = commandList.Children.Count;
            if (count == 0) return;

            int next = _selectedCommandIndex + direction;
            if (next < 0) next = count - 1;
            else if (next >= count) next = 0;

            _selectedCommandIndex = next;
            UpdateCommandSelection();
        }

        /// <summary>
        /// Marks the highlighted row by background only; every other button is reset to
        /// transparent.
        /// </summary>
        private void UpdateCommandSelection()
        {
            for (int i = 0; i < commandList.Children.Count; i++)
            {
                if (commandList.Children[i] is System.Windows.Controls.Button btn)
                    btn.Background = i == _selectedCommandIndex ? Brushes.LightGray : Brushes.Transparent;
            }
        }

        private void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            SendInput();
        }

        /// <summary>
        /// Rebuilds the popup on every text change from the leading-space-trimmed text, and only
        /// for single-line text starting with "/". "/" alone lists all commands and skills; "/re"
        /// lists /refreshskills plus any skill whose name starts with "re", matched either as
        /// "/skill:name" or as "/name".
        /// </summary>
        private void TxtInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = txtInput.Text?.TrimStart() ?? "";

            // Slash commands
            if (text.StartsWith("/") && !text.Contains("\n"))
            {
                // Rows are recreated, so the old highlight index no longer points at anything.
                commandList.Children.Clear();
                _selectedCommandIndex = -1;

                foreach (var (cmd, desc, tag) in SlashCommands)
                {
                    // The command text itself, not the tag column, becomes the button Tag;
                    // ExecuteSlashCommand looks the entry up again by that text.
                    if (cmd.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                        AddCommandItem(cmd, desc, cmd);
                }

                foreach (var skill in _skillManager.GetAllSkills())
                {
                    var skillCmd = SkillPrefix + skill.Name;
                    if (skillCmd.StartsWith(text, StringComparison.OrdinalIgnoreCase) ||
                        ("/" + skill.Name).StartsWith(text, StringComparison.OrdinalIgnoreCase))
                    {
                        AddSkillItem(skill.Name, skill.Description);
                    }
                }

                // The popup closes whenever no command or skill matches.
                commandPopup.IsOpen = commandList.Children.Count > 0;

                // Auto-highlight the first item
                if (commandPopup.IsOpen && _selectedCommandIndex < 0 && commandList.Children.Count > 0)
                {
                    // Highlighting the first row lets a single Enter pick the best match.
                    _selectedCommandIndex = 0;
                    UpdateCommandSelection();
                }
            }
            else
            {
                // _selectedCommandIndex is left as is; the keyboard handlers check IsOpen before
                // using it.
                commandPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// The Tag carries the command text that CommandItem_Click reads back.
        /// </summary>
        private void AddCommandItem(string display, string desc, string tag)
        {
            var btn = new System.Windows.Controls.Button
            {
                Content = CreateCommandItemContent(display, desc),
                Style = (Style)FindResource("MaterialDesignFlatButton"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Tag = tag,
                Cursor = Cursors.Hand
            };
            btn.Click += CommandItem_Click;
            commandList.Children.Add(btn);
        }

        /// <summary>
        /// The leading emoji is for display only; lookup uses the Tag, which is SkillPrefix plus
        /// the bare name.
        /// </summary>
        private void AddSkillItem(string skillName, string description)
        {
            var btn = new System.Windows.Controls.Button
            {
                Content = CreateCommandItemContent("📋 " + skillName, description),
                Style = (Style)FindResource("MaterialDesignFlatButton"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Tag = SkillPrefix + skillName,
                Cursor = Cursors.Hand
            };
            btn.Click += SkillItem_Click;
            commandList.Children.Add(btn);
        }

        /// <summary>
        /// The fixed 90-unit name column keeps the descriptions lined up across rows.
        /// </summary>
        private StackPanel CreateCommandItemContent(string display, string desc)
        {
            return new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(8, 4, 8, 4),
                Children =
                {
                    new TextBlock
                    {
                        Text = display,
                        FontWeight = FontWeights.SemiBold,
                        FontSize = 13,
                        Width = 90
                    },
                    new TextBlock
                    {
                        Text = desc,
                        Opacity = 0.6,
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
        }

        private void CommandItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is string cmd)
            {
                commandPopup.IsOpen = false;
                // Clearing the text also raises TextChanged, which keeps the popup closed.
                txtInput.Text = "";
                ExecuteSlashCommand(cmd);
            }
        }

        /// <summary>
        /// Runs nothing itself: it fills the input with a prompt naming the skill and puts the
        /// caret at the end so the user can type the task. That text does not start with "/", so
        /// the popup stays closed.
        /// </summary>
        private void SkillItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag && tag.StartsWith(SkillPrefix))
            {
                commandPopup.IsOpen = false;
                var skillName = tag.Substring(SkillPrefix.Length);
                txtInput.Text = $"请使用「{skillName}」技能: ";
                txtInput.CaretIndex = txtInput.Text.Length;
                txtInput.Focus();
            }
        }

        private void PlanButton_Click(object sender, RoutedEventArgs e)
        {
            // A Tag of "confirm" confirms the plan; any other string rejects it. Nothing happens
            // while no agent exists.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is string action && _agent != null)
            {
                if (action == "confirm")
                {
                    // Check if confirmation is needed
                    if (WordOllama.lib.ConfirmationManager.ShouldPrompt("plan_confirmation"))
                    {
                        var dialog = new ConfirmationDialog(
                            "是否确认执行以上计划？",
                            "执行计划确认",
                            "plan_confirmation");
                        // If the dialog is closed without a true result, neither ConfirmPlan nor
                        // RejectPlan is called and the plan stays pending.
                        if (dialog.ShowDialog() == true)
                        {
                            _agent.ConfirmPlan();
                        }
                    }
                    else
                    {
                        _agent.ConfirmPlan();
                    }
                }
                else
                {
                    _agent.RejectPlan();
                }
            }
        }

        /// <summary>
        /// Shared by popup clicks and typed commands. The SkillPrefix check here is case-sensitive,
        /// while SendInput matches the prefix case-insensitively.
        /// </summary>
        private void ExecuteSlashCommand(string cmd)
        {
            if (cmd.StartsWith(SkillPrefix))
            {
                var skillName = cmd.Substring(SkillPrefix.Length);
                txtInput.Text = $"请使用「{skillName}」技能: ";
                txtInput.CaretIndex = txtInput.Text.Length;
                txtInput.Focus();
                return;
            }

            // Array.Find returns the default tuple when nothing matches, so a null tag means the
            // command is unknown and is ignored.
            var action = Array.Find(SlashCommands, c => string.Equals(c.cmd, cmd, StringComparison.OrdinalIgnoreCase));
            if (action.tag == null) return;

            switch (action.tag)
            {
                // Clears only the view and step buffers; the agent and any running task are kept.
                case "clear":
                    _chatItems.Clear();
                    _stepCounter = 0;
                    _bufferedThought = null;
                    _bufferedAction = null;
                    break;
                // Drops the agent and cancels any task. _isRunning is cleared at once so a new
                // send can start before the cancelled run's finally block executes; that block
                // resets shared state only if its token source is still current.
                case "newchat":
                    _chatItems.Clear();
                    _stepCounter = 0;
                    _bufferedThought = null;
                    _bufferedAction = null;
                    _agent = null;
                    _cts?.Cancel();
                    _isRunning = false;
                    _isWaitingForResponse = false;
                    btnCancelTask.Visibility = Visibility.Collapsed;
                    statusBarCard.Visibility = Visibility.Collapsed;
                    typingIndicator.Visibility = Visibility.Collapsed;
                    break;
                case "refreshskills":
                    // Reloads skills from disk first so the agent's refresh and the reported count
                    // both see the new set.
                    _skillManager.LoadSkills(SkillsRootPath);
                    _agent?.RefreshSkills();
                    AddAgentBubble($"♻️ 技能已重新加载（{_skillManager.Count} 个可用）");
                    break;
            }
        }

        #endregion

        #region Input Actions

        /// <summary>
        /// Checks in this order: slash commands and skill names, an answer to a pending agent
        /// question, an interruption of a running task, and finally a new task. Unrecognised "/"
        /// text such as "/xyz" falls through and is sent as ordinary text.
        /// </summary>
        private void SendInput()
        {
            var text = txtInput.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;

            // Skill command (did user type /skill:NAME directly?)
            if (text.StartsWith("/"))
            {
                commandPopup.IsOpen = false;

                if (text.StartsWith(SkillPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var skillName = text.Substring(SkillPrefix.Length).Trim();
                    // An unknown skill name does not stop processing; the text goes on to the
                    // command and bare-name checks.
                    if (_skillManager.HasSkill(skillName))
                    {
                        txtInput.Text = $"请使用「{skillName}」技能: ";
                        txtInput.CaretIndex = txtInput.Text.Length;
                        txtInput.Focus();
                        return;
                    }
                }

                if (Array.Find(SlashCommands, c => string.Equals(c.cmd, text, StringComparison.OrdinalIgnoreCase)).tag != null)
                {
                    txtInput.Text = "";
                    ExecuteSlashCommand(text);
                    return;
                }

                // 也尝试直接按技能名匹配 (不带 "/skill:" 前缀)
                var candidateName = text.TrimStart('/').Trim();
                if (_skillManager.HasSkill(candidateName))
                {
                    txtInput.Text = $"请使用「{candidateName}」技能: ";
                    txtInput.CaretIndex = txtInput.Text.Length;
                    txtInput.Focus();
                    return;
                }
            }

            // Answering agent question
            if (_isWaitingForResponse && _agent != null)
            {
                _chatItems.Add(new ChatItem
                {
                    MessageType = ChatMessageType.User,
                    Message = text
                });
                txtInput.Text = "";
                ScrollToEnd();
                _isWaitingForResponse = false;
                _agent.SetUserResponse(text);
                AddAgentBubble(Properties.Resources.Agent_AnswerReceived);
                return;
            }

            // Interrupt active task with new input
            if (_isRunning)
            {
                // Any question the agent is blocked on gets an interrupt marker as its answer so
                // the run can unblock, then its token is cancelled.
                _agent?.SetUserResponse("[用户打断，启动新任务]");
                _isWaitingForResponse = false;
                _cts?.Cancel();
                AddAgentBubble(Properties.Resources.Agent_Interrupted);
                var interruptMsg = new ChatItem
                {
                    MessageType = ChatMessageType.User,
                    Message = text
                };
                if (!string.IsNullOrEmpty(_pastedImageBase64))
                {
                    interruptMsg.ImageSource = pastePreviewImage.Source;
                    interruptMsg.ImageBase64 = _pastedImageBase64;
                }
                _chatItems.Add(interruptMsg);
                txtInput.Text = "";
                ScrollToEnd();
                // The image is copied before RemovePasteImage clears the field, so the delayed
                // restart can still hand it to the agent.
                var pendingImage = _pastedImageBase64;
                RemovePasteImage();
                Dispatcher.InvokeAsync(async () =>
                {
                    // The restart runs on the dispatcher at Background priority after 300 ms. If
                    // the cancelled run's finally block has already run by then, it has already
                    // nulled PendingImageBase64, so setting it here afterwards keeps the image.
                    // Clearing _isRunning lets ExecuteAgent's re-entry guard accept the new task.
                    await Task.Delay(300);
                    _isRunning = false;
                    if (!string.IsNullOrEmpty(pendingImage))
                        WordOllama.lib.DocumentAgent.PendingImageBase64 = pendingImage;
                    ExecuteAgent(text);
                }, System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            // Normal input — new task
            var userMsg = new ChatItem
            {
                MessageType = ChatMessageType.User,
                Message = text
            };
            if (!string.IsNullOrEmpty(_pastedImageBase64))
            {
                userMsg.ImageSource = pastePreviewImage.Source;
                userMsg.ImageBase64 = _pastedImageBase64;
                WordOllama.lib.DocumentAgent.PendingImageBase64 = _pastedImageBase64;
                RemovePasteImage();
            }
            _chatItems.Add(userMsg);
            txtInput.Text = "";
            ScrollToEnd();
            ExecuteAgent(text);
        }

        /// <summary>
        /// Runs one task end to end: re-entry guard, new token source, status UI, MCP tool loading,
        /// agent construction, optional checkpoint resume, event wiring, then awaiting
        /// ExecuteAsync. Awaits resume on the UI thread, and Dispatcher.Invoke from there runs
        /// inline.
        /// </summary>
        private async void ExecuteAgent(string requirement)
        {
            if (_isRunning) return;
            _isRunning = true;
            // A new token source is created per task; the finally block disposes it and, unless a
            // restarted task has taken its place, sets it to null, so Cancel calls elsewhere use
            // the null-conditional form.
            var cts = _cts = new System.Threading.CancellationTokenSource();
            _stepCounter = 0;
            _bufferedThought = null;
            _bufferedAction = null;

            // === Start-of-task UI (once per task) ===
            Dispatcher.Invoke(() =>
            {
                btnCancelTask.Visibility = Visibility.Visible;
                statusBarCard.Visibility = Visibility.Visible;
                UpdateStatusIcon(true);
                lblStatus.Text = Properties.Resources.Agent_StatusThinking;
                lblIteration.Text = "";
                typingIndicator.Visibility = Visibility.Visible;
            });

            try
            {
                // Load MCP tools before executing
                var mcpManager = await System.Threading.Tasks.Task.Run(() => WordOllama.lib.McpToolManager.LoadConfigAndConnectAsync());

                // The agent gets two model callbacks: one for plain chat and one that also passes
                // the tool list and token. Each task gets a new agent, so the handlers below
                // attach only to this instance.
                _agent = new WordOllama.lib.DocumentAgent(async (chatHistory, ct) =>
                {
                    return await Globals.ThisAddIn.GenerateModelSeletorChat(chatHistory);
                }, async (chatHistory, tools, ct) =>
                {
                    return await Globals.ThisAddIn.GenerateModelSeletorChatWithTools(chatHistory, tools, ct);
                });

                _agent.MaxIterations = Forms.SharedSettings.AgentMaxIterations;

                // With no connected MCP servers, the agent is never given the manager.
                if (mcpManager.ServerCount > 0)
                    _agent.SetMcpManager(mcpManager);

                // Check for checkpoint to resume
                bool isResume = false;
                // Answering Yes and loading the checkpoint successfully replaces the typed
                // requirement with the saved one and runs in resume mode. Answering No, or a
                // failed load, runs the typed requirement with isResume false.
                if (WordOllama.lib.DocumentAgent.HasCheckpoint())
                {
                    var userChoice = Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                        "检测到上次 Agent 任务未完成，是否恢复执行？\n\n选择「是」将继续之前的任务。\n选择「否」将清除断点并开始新任务。",
                        "恢复断点",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question));
                    if (userChoice == System.Windows.MessageBoxResult.Yes)
                    {
                        if (_agent.TryLoadCheckpoint(out var savedReq))
                        {
                            requirement = savedReq;
                            isResume = true;
                            AddAgentBubble("♻️ 检测到断点，正在恢复上次的任务...");
                        }
                    }
                }

                // Groups log lines by their leading emoji. 💭 starts a step, 🔧 after a thought is
                // buffered, and 👀 after an action closes the step as one StepGroup item. For
                // example 💭A, 🔧B, 👀C gives one item, "step 1" with A, B and C. Any other line, or
                // a 🔧 or 👀 out of sequence, flushes the buffers as separate items and is shown on
                // its own.
                _agent.LogEntry += msg =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // The typing indicator is hidden as soon as the agent produces any log
                        // line.
                        typingIndicator.Visibility = Visibility.Collapsed;

                        if (msg.StartsWith("💭"))
                        {
                            FlushStepBuffer();
                            _bufferedThought = msg;
                            lblStatus.Text = Properties.Resources.Agent_StatusThinking;
                        }
                        else if (msg.StartsWith("🔧") && _bufferedThought != null)
                        {
                            _bufferedAction = msg;
                            lblStatus.Text = Properties.Resources.Agent_StatusActing;
                        }
                        else if (msg.StartsWith("👀") && _bufferedAction != null)
                        {
                            _stepCounter++;
                            var step = $"⚡ 步骤 {_stepCounter}\n\n{_bufferedThought}\n{_bufferedAction}\n{msg}";
                            _chatItems.Add(new ChatItem { MessageType = ChatMessageType.StepGroup, Message = step });
                            _bufferedThought = null;
                            _bufferedAction = null;
                            UpdateStatusBarFromLog(msg);
                            ScrollToEnd();
                        }
                        else
                        {
                            FlushStepBuffer();
                            AddAgentBubble(msg);
                            UpdateStatusBarFromLog(msg);
                            ScrollToEnd();
                        }
                    });
                };

                // Shows the summary and the done icon. A change-review dialog is offered only when
                // the agent recorded diff changes and the diff_review prompt is not suppressed.
                _agent.ResultReady += summary =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        AddAgentBubble(summary);
                        UpdateStatusIcon(false);
                        lblStatus.Text = Properties.Resources.Agent_StatusDone;
                        ScrollToEnd();

                        // Prompt for diff review if there are changes
                        if (_agent.DiffChanges != null && _agent.DiffChanges.Count > 0 &&
                            WordOllama.lib.ConfirmationManager.ShouldPrompt("diff_review"))
                        {
                            var dialog = new ConfirmationDialog(
                                $"Agent 执行完成，检测到 {_agent.DiffChanges.Count} 处文档变更。\n是否立即审查更改？",
                                "文档更改审查",
                                "diff_review");
                            if (dialog.ShowDialog() == true)
                            {
                                var diffWindow = new DiffReviewWindow(_agent, _agent.DiffChanges);
                                diffWindow.ShowDialog();
                            }
                        }
                    });
                };

                // Handle agent asking user a question
                _agent.QuestionAsked += question =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Setting this flag makes SendInput treat the next message as the answer;
                        // the status icon turns to the waiting state.
                        _isWaitingForResponse = true;
                        AddAgentBubble(string.Format(Properties.Resources.Agent_AskLog, question));
                        AddAgentBubble(Properties.Resources.Agent_AskPrompt);
                        UpdateStatusIcon(null);
                        lblStatus.Text = Properties.Resources.Agent_StatusWaiting;
                        ScrollToEnd();
                    });
                };

                // Confirm before executing a multi-step plan
                _agent.PlanReady += plan =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Auto-confirm if "plan_confirmation" is marked as "don't ask again"
                        if (!WordOllama.lib.ConfirmationManager.ShouldPrompt("plan_confirmation"))
                        {
                            _agent.ConfirmPlan();
                            return;
                        }

                        AddAgentBubble(plan, ChatMessageType.Plan);
                        ScrollToEnd();
                    });
                };

                await _agent.ExecuteAsync(requirement, cts.Token, isResume);
            }
            catch (System.OperationCanceledException)
            {
                Dispatcher.Invoke(() => AddAgentBubble(Properties.Resources.Agent_Cancelled));
                // Only the current run answers a pending question with the cancel marker. A run
                // already replaced by a restart skips this, because _agent then refers to the new
                // task's agent.
                if (_cts == cts) _agent?.SetUserResponse("[用户取消了任务]");
            }
            catch (Exception ex)
            {
                // Other failures are shown as an error bubble with the exception message, and the
                // status UI is hidden.
                Dispatcher.Invoke(() => AddAgentBubble(string.Format(Properties.Resources.Agent_Error, ex.Message)));
                Dispatcher.Invoke(() =>
                {
                    statusBarCard.Visibility = Visibility.Collapsed;
                    typingIndicator.Visibility = Visibility.Collapsed;
                });
            }
            finally
            {
                // Resets state, even on error or cancel, so a later send can start a task and a
                // stale image is not attached to it; a run replaced by a restarted task leaves the
                // new task's state alone.
                cts.Dispose();
                // Compared by identity: a restart has already put its own token source in _cts,
                // and the old run must not clear the new run's flags or pending image.
                if (_cts == cts)
                {
                    _isRunning = false;
                    _isWaitingForResponse = false;
                    WordOllama.lib.DocumentAgent.PendingImageBase64 = null;
                    Dispatcher.Invoke(() =>
                    {
                        btnCancelTask.Visibility = Visibility.Collapsed;
                        statusBarCard.Visibility = Visibility.Collapsed;
                        typingIndicator.Visibility = Visibility.Collapsed;
                    });
                    _cts = null;
                }
            }
        }

        /// <summary>
        /// When no type is given, the type is inferred from the message's leading emoji.
        /// </summary>
        private void AddAgentBubble(string message, ChatMessageType? type = null)
        {
            var msgType = type ?? DetectMessageType(message);
            _chatItems.Add(new ChatItem
            {
                MessageType = msgType,
                Message = message
            });
        }

        /// <summary>
        /// Writes out an incomplete step as separate Thought then Action items, so buffered lines
        /// are never lost when the sequence breaks.
        /// </summary>
        private void FlushStepBuffer()
        {
            if (_bufferedThought != null)
            {
                _chatItems.Add(new ChatItem { MessageType = ChatMessageType.Thought, Message = _bufferedThought });
                _bufferedThought = null;
            }
            if (_bufferedAction != null)
            {
                _chatItems.Add(new ChatItem { MessageType = ChatMessageType.Action, Message = _bufferedAction });
                _bufferedAction = null;
            }
        }

        /// <summary>
        /// Empty text maps to System; that is what StartAgentReply's empty bubble gets. Any prefix
        /// not listed here defaults to Result.
        /// </summary>
        private ChatMessageType DetectMessageType(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return ChatMessageType.System;
            if (msg.StartsWith("💭")) return ChatMessageType.Thought;
            if (msg.StartsWith("🔧")) return ChatMessageType.Action;
            if (msg.StartsWith("⚠️") || msg.StartsWith("🚫") || msg.StartsWith("❌")) return ChatMessageType.Error;
            if (msg.StartsWith("🤖")) return ChatMessageType.Question;
            if (msg.StartsWith("🎉") || msg.StartsWith("✅")) return ChatMessageType.Result;
            if (msg.StartsWith("🚀") || msg.StartsWith("📦") || msg.StartsWith("📄") || msg.StartsWith("📌") || msg.StartsWith("ℹ️")) return ChatMessageType.System;
            return ChatMessageType.Result;
        }

        /// <summary>
        /// Three states: true is running (theme primary brush, Indigo if that resource is missing),
        /// false is done (green), null is waiting for the user (orange).
        /// </summary>
        private void UpdateStatusIcon(bool? running)
        {
            if (running == true)
            {
                statusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CellPhoneSettings;
                statusIcon.Foreground = System.Windows.Application.Current?.Resources["PrimaryHueMidBrush"] is Brush brush
                    ? brush
                    : Brushes.Indigo;
            }
            else if (running == false)
            {
                statusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CheckCircleOutline;
                statusIcon.Foreground = Brushes.Green;
            }
            else
            {
                statusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.HelpCircleOutline;
                statusIcon.Foreground = Brushes.Orange;
            }
        }

        private void UpdateStatusBarFromLog(string msg)
        {
            if (msg.StartsWith("💭"))
                lblStatus.Text = Properties.Resources.Agent_StatusThinking;
            else if (msg.StartsWith("🔧"))
                lblStatus.Text = Properties.Resources.Agent_StatusActing;
            else if (msg.StartsWith("👀"))
                lblStatus.Text = Properties.Resources.Agent_StatusObserving;
            else if (msg.StartsWith("🚀"))
                lblStatus.Text = Properties.Resources.Agent_StatusStarting;

            // Reads the iteration number from a leading "[n]" tag. "[3] ..." gives bracketEnd 2
            // and parses "3"; "[]" is skipped because bracketEnd is 1, and "[abc]" fails to parse,
            // leaving the label unchanged.
            if (msg.StartsWith("[") && msg.Contains("]"))
            {
                var bracketEnd = msg.IndexOf(']');
                if (bracketEnd > 1 && int.TryParse(msg.Substring(1, bracketEnd - 1), out int iter))
                {
                    lblIteration.Text = string.Format(Properties.Resources.Agent_Iteration, iter);
                }
            }
        }

        private void BtnRemovePaste_Click(object sender, RoutedEventArgs e)
        {
            RemovePasteImage();
        }

        private void BtnCancelTask_Click(object sender, RoutedEventArgs e)
        {
            // The flags and UI are reset at once rather than waiting for the run to finish.
            // Answering any blocked question lets the agent see the cancellation, and
            // ExecuteAgent's finally block later disposes the token source.
            _isRunning = false;
            _isWaitingForResponse = false;
            _agent?.SetUserResponse("[用户取消了任务]");
            _cts?.Cancel();
            btnCancelTask.Visibility = Visibility.Collapsed;
            statusBarCard.Visibility = Visibility.Collapsed;
            typingIndicator.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Public API (called from TaskPane)

        /// <summary>Clear visible chat but keep agent instance (for new conversation on same doc).</summary>
        public void ClearChat()
        {
            // Marshalled onto the UI thread because the collection is bound to the view and
            // callers may be on other threads.
            Dispatcher.Invoke(() =>
            {
                _chatItems.Clear();
            });
        }

        /// <summary>Start a new agent reply bubble (called at beginning of agent execution).</summary>
        public void StartAgentReply()
        {
            Dispatcher.Invoke(() =>
            {
                // An empty message is typed System by DetectMessageType.
                AddAgentBubble("");
                ScrollToEnd();
            });
        }

        /// <summary>Append a log line to the current agent reply.</summary>
        public void AppendLog(string message)
        {
            Dispatcher.Invoke(() =>
            {
                AddAgentBubble(message);
                ScrollToEnd();
            });
        }

        /// <summary>Update the agent reply with the final result.</summary>
        public void SetFinalMessage(string message)
        {
            Dispatcher.Invoke(() =>
            {
                AddAgentBubble(message);
                ScrollToEnd();
            });
        }

        private void ScrollToEnd()
        {
            // Wrapped in Dispatcher.Invoke so it works from any thread; called on the UI thread,
            // it runs inline.
            Dispatcher.Invoke(() =>
            {
                if (_chatItems.Count > 0)
                {
                    scrollViewer.ScrollToEnd();
                }
            });
        }

        #endregion

        #region Paste Image

        private void ShowPastePreview(ImageSource image)
        {
            // The Base64 string, not the preview, decides whether a send attaches the image.
            _pastedImageBase64 = ImageToBase64(image);
            pastePreviewImage.Source = image;
            pastePreview.Visibility = Visibility.Visible;
            // The Tag is kept in step with the field and cleared again in RemovePasteImage.
            txtInput.Tag = _pastedImageBase64;
        }

        private void RemovePasteImage()
        {
            _pastedImageBase64 = null;
            pastePreviewImage.Source = null;
            pastePreview.Visibility = Visibility.Collapsed;
            txtInput.Tag = null;
        }

        /// <summary>
        /// Encodes a BitmapSource's single frame as PNG. Any other ImageSource type, or an encoding
        /// failure, yields null.
        /// </summary>
        private static string ImageToBase64(ImageSource image)
        {
            try
            {
                if (image is BitmapSource bitmapSource)
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                    using (var ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        #endregion
    }
}
