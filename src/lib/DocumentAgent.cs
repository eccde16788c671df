using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Word = Microsoft.Office.Interop.Word;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using WordOllama.lib.Tools;

namespace WordOllama.lib
{
    public class DocumentAgent
    {
        private readonly Func<List<Dictionary<string, string>>, CancellationToken, Task<string>> _callAIChat;
        private readonly Func<List<Dictionary<string, string>>, JArray, CancellationToken, Task<string>> _callAIChatWithTools;
        private CancellationToken _ct;
        private Word.Document _doc;
        private Microsoft.Office.Interop.Word.Application _app;
        private System.Windows.Threading.Dispatcher _mainDispatcher;
        
        // === Tool Registry ===
        private readonly ToolRegistry _toolRegistry = new ToolRegistry();

        // === Skill Manager ===
        private readonly SkillManager _skillManager = new SkillManager();
        
        // === MCP Tool Manager ===
        private McpToolManager _mcpManager;
        
        // === ChatML 对话历史管理 ===
        private readonly List<Dictionary<string, string>> _chatHistory = new List<Dictionary<string, string>>();
        
        // === Snapshot Diff ===
        private string _documentSnapshot;
        private int _maxIterations = 200;
        private TaskCompletionSource<string> _pendingResponse;
        private string _pendingQuestion;

        // === Harness 状态追踪 ===
        private readonly HashSet<string> _completedMilestones = new HashSet<string>();
        private TaskCompletionSource<bool> _planConfirmation;
        private string _currentPlan;
        private Dictionary<int, string> _preSnapshot;  // agent开始前的段落快照

        // === Tool Calling 检测 ===
        private bool _supportsToolCalling = true;

        // === DIFF QUERY ===
        public List<DiffChange> DiffChanges { get; private set; }

        // === EVENTS ===
        public event Action<string> StatusChanged;
        public event Action<int, int> ProgressChanged;
        public event Action<string> LogEntry;
        public event Action<string> ResultReady;
        public event Action<string> QuestionAsked;
        public event Action<string> PlanReady;

        // === CONFIG ===
        public int MaxIterations
        {
            get => _maxIterations;
            set => _maxIterations = value;
        }
        public static bool IsAgentRunning { get; private set; } = false;

        /// <summary>
        /// 全局图片附件暂存
        /// </summary>
        public static string PendingImageBase64 { get; set; }

        public DocumentAgent(Func<List<Dictionary<string, string>>, CancellationToken, Task<string>> callAIChat, Func<List<Dictionary<string, string>>, JArray, CancellationToken, Task<string>> callAIChatWithTools = null)
        {
            _callAIChat = callAIChat;
            _callAIChatWithTools = callAIChatWithTools;
            // 注册所有内置工具
            _toolRegistry.DiscoverAndRegister();

            // 加载 Skills
            string skillDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WordAgentSkills");
            _skillManager.LoadSkills(skillDir);
            _toolRegistry.Register(new WordOllama.lib.Tools.ReadSkillTool(_skillManager));
            _toolRegistry.Register(new WordOllama.lib.Tools.AskHumanTool());
        }

        public void RefreshSkills()
        {
            string skillDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WordAgentSkills");
            _skillManager.LoadSkills(skillDir);
        }

        public void SetMcpManager(McpToolManager manager)
        {
            _mcpManager = manager;
            // 注册 MCP 工具为 AgentTool
            foreach (var tool in manager.GetDiscoveredTools())
            {
                _toolRegistry.Register(new WordOllama.lib.Tools.McpToolWrapper(tool, manager));
            }
        }

        public WordOllama.lib.Tools.ToolRegistry ToolRegistry => _toolRegistry;

        /// <summary>
        /// 获取当前工具 schemas（供外部构建 UI 工具列表用）
        /// </summary>
        public JArray GetToolSchemas() => _toolRegistry.BuildToolSchemas();

        // ============================================================
        // === 主入口 ===
        // ============================================================
        public async Task ExecuteAsync(string userRequirement, CancellationToken ct = default, bool resumeFromCheckpoint = false)
        {
            _ct = ct;
            IsAgentRunning = true;

            try
            {
                _app = Globals.ThisAddIn.Application;
                _doc = _app.ActiveDocument;
                _mainDispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread);

                if (resumeFromCheckpoint)
                {
                    // 恢复模式：保留从断点加载的 _chatHistory，刷新文档快照
                    _documentSnapshot = BuildDocumentSnapshot(_doc);
                    _preSnapshot = CaptureDocumentSnapshot();
                    DiffChanges = null;
                    // 更新 system prompt（刷新文档快照）
                    string resumedPrompt = BuildSystemPrompt(userRequirement);
                    if (_chatHistory.Count > 0 && _chatHistory[0].TryGetValue("role", out var firstRole) && firstRole == "system")
                        _chatHistory[0]["content"] = resumedPrompt;
                    else
                        _chatHistory.Insert(0, new Dictionary<string, string> { { "role", "system" }, { "content", resumedPrompt } });
                    Log($"♻️ 从断点恢复执行（已进行 {_completedMilestones.Count} 个里程碑）");
                }
                else
                {
                    // 重置 Harness 状态
                    _completedMilestones.Clear();

                    // 读取初始文档快照
                    _documentSnapshot = BuildDocumentSnapshot(_doc);
                    Log($"📄 文档快照已加载（{_documentSnapshot.Length} 字符）");

                    // 记录 pre-snapshot 用于计算修改前后对比（全文段落）
                    _preSnapshot = CaptureDocumentSnapshot();
                    DiffChanges = null;
                    Log($"📸 文档对比快照已保存（{_preSnapshot.Count} 段）");

                    // 检测用户是否选中了文本
                    string selectionContext = "";
                    try
                    {
                        string selText = _app.Selection.Text?.Trim();
                        if (!string.IsNullOrEmpty(selText) && selText.Length > 2 && selText.Length < 5000)
                        {
                            // 获取选区所在的段落索引
                            int selStart = _app.Selection.Start;
                            int selParaIdx = 0;
                            for (int pi = 1; pi <= _doc.Paragraphs.Count; pi++)
                            {
                                if (_doc.Paragraphs[pi].Range.End >= selStart)
                                {
                                    selParaIdx = pi;
                                    break;
                                }
                            }
                            string displaySelText = selText.Length > 200 ? selText.Substring(0, 200) + "..." : selText;
                            selectionContext = WordOllama.Forms.SharedSettings.LanguageMode == "English"
                                ? $"\n\n[IMPORTANT] The user currently has text selected at paragraph ~{selParaIdx}:\n「{displaySelText}」\nPlease prioritize analyzing this selected region first!\n"
                                : $"\n\n[重要] 用户当前在第 {selParaIdx} 段附近选中了文本：\n「{displaySelText}」\n请优先围绕用户的选中区域执行审查指令！\n";
                            Log($"📌 检测到用户选中区域（段落 {selParaIdx}）");
                        }
                    }
                    catch
                    {
                    }

                    // 清空对话历史并构造系统提示
                    _chatHistory.Clear();
                    string systemPrompt = BuildSystemPrompt(userRequirement);
                    if (!string.IsNullOrEmpty(selectionContext))
                        systemPrompt += selectionContext;
                    _chatHistory.Add(new Dictionary<string, string> { { "role", "system" }, { "content", systemPrompt } });

                    // 用户需求作为第一条 user 消息
                    _chatHistory.Add(new Dictionary<string, string> { { "role", "user" }, { "content", $"用户的最终需求：{userRequirement}" } });

                    ReportStatus(Properties.Resources.Agent_StatusStarting);
                    Log($"🚀 {Properties.Resources.Agent_LogStarting}: {userRequirement}");

                    // ============================================================
                    // === PLAN-THEN-EXECUTE：先生成计划→暂停→用户确认→再执行 ===
                    // ============================================================
                    await RequestAndConfirmPlan(userRequirement);
                    if (_currentPlan != null)
                        _chatHistory.Add(new Dictionary<string, string> { { "role", "user" }, { "content", $"[系统] 用户已确认的执行计划：\n{_currentPlan}\n请按此计划执行。" } });
                }

                string finalMessage = null;
                int iteration = 0;

                // === 循环检测：记录最近的动作签名 ===
                var recentActions = new List<(string Action, string Params)>();
                int consecutiveErrors = 0;

                while (_maxIterations == 0 || iteration < _maxIterations)
                {
                    AgentDecision currentDecision = null;

                    _ct.ThrowIfCancellationRequested();
                    iteration++;
                    ProgressChanged?.Invoke(iteration, _maxIterations);
                    ReportStatus(string.Format(Properties.Resources.Agent_StatusRound, iteration, _maxIterations == 0 ? "" : $"/{_maxIterations}"));

                    // === 超限检测：连续失败次数过多，主动请求用户指导 ===
                    if (consecutiveErrors >= 3)
                    {
                        Log($"⚠️ 已连续失败 {consecutiveErrors} 次，主动询问用户是否继续。");
                        AskHumanQuestion($"Agent 已连续 {consecutiveErrors} 次执行失败。是否继续尝试？请描述您的调整建议，或输入 \"stop\" 终止任务。");
                        string userReply = await _pendingResponse.Task; _ct.ThrowIfCancellationRequested();
                        if (userReply.Trim().ToLower() == "stop")
                        {
                            finalMessage = "用户选择终止任务。";
                            Log($"✅ 用户终止: {finalMessage}");
                            break;
                        }
                        consecutiveErrors = 0; // 重置计数器
                        _chatHistory.Add(new Dictionary<string, string> { { "role", "user" }, { "content", $"[系统] 用户建议：{userReply}。请根据此建议调整策略后重试。" } });
                        continue;
                    }

                    // 每次迭代记录 chatHistory 消息数（调试用）
                    DebugLogger.LogBlock("Agent.Step", $"Step {iteration} ChatHistory", $"消息数: {_chatHistory.Count}");

                    // ----- 调用 AI（自动尝试 Tool Calling，失败则降级到 JSON ReAct） -----
                    bool useNativeTool = false;
                    string nativeToolName = null;
                    JObject nativeToolArgs = null;
                    string toolResponse;

                    if (_callAIChatWithTools != null && _supportsToolCalling)
                    {
                        // 构建 tools schema（从已注册工具动态生成）
                        JArray toolSchemas = _toolRegistry.BuildToolSchemas();
                        toolResponse = await _callAIChatWithTools(_chatHistory, toolSchemas, _ct);

                        // 检测是否支持 tool calling
                        if (toolResponse == "[TOOL_CALL_NOT_SUPPORTED]")
                        {
                            _supportsToolCalling = false;
                            Log("ℹ️ 当前模型不支持原生 Tool Calling，降级到 JSON ReAct 模式");
                            toolResponse = await _callAIChat(_chatHistory, _ct);
                        }
                        else
                        {
                            var parsed = ParseToolCall(toolResponse);
                            if (parsed.HasValue)
                            {
                                useNativeTool = true;
                                nativeToolName = parsed.Value.Name;
                                nativeToolArgs = parsed.Value.Args;
                                _chatHistory.Add(new Dictionary<string, string>
                                {
                                    { "role", "assistant" }, { "content", toolResponse }
                                });
                            }
                        }
                    }
                    else
                    {
                        // 普通 JSON ReAct 模式
                        toolResponse = await _callAIChat(_chatHistory, _ct);
                    }

                    if (!useNativeTool)
                    {
                        // 回退：JSON 模式
                        DebugLogger.LogBlock("Agent.Step", $"Step {iteration} Response", toolResponse);
                        _chatHistory.Add(new Dictionary<string, string> { { "role", "assistant" }, { "content", toolResponse } });

                        currentDecision = ParseDecision(toolResponse);
                        if (currentDecision == null)
                        {
                            if (toolResponse.StartsWith("[API 错误]"))
                            {
                                // API 错误（认证/限流/模型不存在等）→ 直接给用户看，不浪费 Agent 循环
                                string errMsg = toolResponse + "\n请检查设置中的模型配置、API Key 或服务地址是否正确。";
                                Log($"⚠️ {toolResponse.Substring(0, Math.Min(120, toolResponse.Length))}");
                                _chatHistory.Add(new Dictionary<string, string> { { "role", "user" }, { "content", errMsg } });
                                continue;
                            }
                            Log("⚠️ AI 输出格式错误，要求重试。");
                            _chatHistory.Add(new Dictionary<string, string> { { "role", "user" }, { "content", $"[系统提示] JSON 解析失败。原始输出：{toolResponse}\n请严格按 JSON 格式输出，不要包含 Markdown 代码标记。" } });
                            continue;
                        }
                    }
                    else
                    {
                        // Tool Calling 模式：构造等效的决策对象
                        string thought = ExtractThoughtFromToolResponse(toolResponse);
                        currentDecision = new AgentDecision
                        {
                            Thought = thought,
                            Action = nativeToolName,
                            Params = nativeToolArgs ?? new JObject(),
                            Done = nativeToolName == "finish"
                        };
                        Log($"💭 思考: {thought}");
                    }

                    // ----- 执行 -----
                    // 循环检测：如果同一工具+相同参数在最近几轮已出现，阻止重复
                    if (currentDecision.Action != "finish" && currentDecision.Action != "ask_human")
                    {
                        string decisionParams = currentDecision.Params?.ToString(Formatting.None) ?? "{}";
                        if (recentActions.Any(a => a.Action == currentDecision.Action && a.Params == decisionParams))
                        {
                            string loopMsg = (WordOllama.Forms.SharedSettings.LanguageMode ?? "") == "English"
                                ? $"[BLOCKED] You already tried \"{currentDecision.Action}\" with the same parameters recently and it didn't work. Reflect on why it failed, then try a different tool or parameters."
                                : $"[拒绝执行] 你已经在近期尝试过 \"{currentDecision.Action}\" 且参数完全相同，之前没有效果。请反思为什么前几次尝试失败，尝试不同的工具或参数。";
                            Log($"🚫 拦截重复操作: {currentDecision.Action}");
                            _chatHistory.Add(new Dictionary<string, string> { { "role", "user" }, { "content", loopMsg } });
                            continue;
                        }
                    }

                    Log($"💭 思考: {currentDecision.Thought}");

                    if (currentDecision.Action == "finish" || currentDecision.Done)
                    {
                        finalMessage = currentDecision.Params?["message"]?.ToString() ?? "任务完成。";
                        Log($"✅ 任务结束: {finalMessage}");
                        break;
                    }

                    Log($"🔧 行动: {currentDecision.Action}");

                    // 执行工具，支持危险命令确认
                    string toolResult = null;
                    bool toolFailed = false;

                    if (currentDecision.Action == "ask_human")
                    {
                        // 交互工具不需要确认，直接执行
                        string question = currentDecision.Params?["question"]?.ToString() ?? "（未指定问题）";
                        AskHumanQuestion(question);
                        Log($"🤖 AI 提问: {question}");
                        string humanAnswer = await _pendingResponse.Task; _ct.ThrowIfCancellationRequested();
                        toolResult = $"用户回答：{humanAnswer}";
                        Log($"👤 用户回答: {humanAnswer}");
                    }
                    else if (currentDecision.Action == "execute_command")
                    {
                        // 危险命令检测：在执行前询问用户
                        string cmd = currentDecision.Params?["command"]?.ToString() ?? "";
                        string args = currentDecision.Params?["args"]?.ToString() ?? "";
                        if (IsDangerousCommand(cmd, args))
                        {
                            string displayCmd = string.IsNullOrEmpty(args) ? cmd : $"{cmd} {args}";
                            string confirmPrompt = (WordOllama.Forms.SharedSettings.LanguageMode ?? "") == "English"
                                ? $"⚠️ Agent wants to execute a potentially dangerous command:\n\n`{displayCmd}`\n\nType **y** to allow, or **n** to reject."
                                : $"⚠️ Agent 尝试执行危险命令：\n\n`{displayCmd}`\n\n输入 **y** 允许执行，输入 **n** 拒绝。";
                            AskHumanQuestion(confirmPrompt);
                            Log($"⚠️ 危险命令待确认: {displayCmd}");

                            string confirmReply = await _pendingResponse.Task; _ct.ThrowIfCancellationRequested();
                            if (!string.Equals(confirmReply?.Trim(), "y", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(confirmReply?.Trim(), "yes", StringComparison.OrdinalIgnoreCase))
                            {
                                toolResult = $"[用户拒绝] 危险命令已被用户拒绝：{displayCmd}";
                                toolFailed = false;
                                Log($"🚫 用户拒绝了危险命令: {displayCmd}");
                            }
                        }
                    }

                    if (toolResult == null)
                    {
                        toolResult = ExecuteToolSafe(currentDecision.Action, currentDecision.Params);
                        int maxResultSize = GetToolMaxResultSize(currentDecision.Action);
                        if (toolResult.Length > maxResultSize)
                            toolResult = toolResult.Substring(0, maxResultSize) + $"\n...[结果已截断，共 {toolResult.Length} 字符]";
                        bool isTechError = toolResult.StartsWith("[错误]") || toolResult.StartsWith("[执行异常]");
                        toolFailed = isTechError;
                    }

                    // === Milestone 追踪：工具执行成功后记录阶段性进展 ===
                    if (toolFailed)
                    {
                        consecutiveErrors++;
                    }
                    else
                    {
                        consecutiveErrors = 0;
                        // 成功执行后记录里程碑
                        if (currentDecision.Action == "replace_paragraph")
                        {
                            int pIdx = currentDecision.Params?["paragraph_index"]?.Value<int>() ?? 0;
                            if (pIdx > 0) _completedMilestones.Add($"修改段落{pIdx}");
                        }
                        else if (currentDecision.Action == "apply_style")
                        {
                            int pIdx = currentDecision.Params?["paragraph_index"]?.Value<int>() ?? 0;
                            if (pIdx > 0) _completedMilestones.Add($"设置样式段落{pIdx}");
                        }
                        else if (currentDecision.Action == "add_comment")
                        {
                            int pIdx = currentDecision.Params?["paragraph_index"]?.Value<int>() ?? 0;
                            if (pIdx > 0) _completedMilestones.Add($"批注段落{pIdx}");
                        }
                        else if (currentDecision.Action == "insert_text_at_end")
                        {
                            _completedMilestones.Add("末尾插入文本");
                        }
                    }

                    // 摘要参数以便循环检测
                    string paramsSummary = currentDecision.Params?.ToString(Formatting.None) ?? "{}";
                    if (paramsSummary.Length > 100) paramsSummary = paramsSummary.Substring(0, 100) + "...";

                    // 回灌执行结果给 AI 作为下一轮的 user observation
                    string observation = $"[系统] 工具 {currentDecision.Action} 执行结果 (Observation):\n{toolResult}";
                    _chatHistory.Add(new Dictionary<string, string> { { "role", "user" }, { "content", observation } });

                    // 上下文压缩：超长历史时提取关键信息并压缩旧轮次
                    CompressChatHistoryIfNeeded();

                    // 记录最近动作
                    recentActions.Add((currentDecision.Action, paramsSummary));
                    if (recentActions.Count > 5) recentActions.RemoveAt(0);

                    string shortResult = toolResult.Length > 100 ? toolResult.Substring(0, 100) + "..." : toolResult;
                    Log($"👀 观察: {shortResult}");

                    // 保存 checkpoint 到磁盘
                    SaveCheckpoint(iteration, userRequirement);
                }

                if (finalMessage == null)
                    finalMessage = Properties.Resources.Agent_MaxIterReached;

                ReportStatus(Properties.Resources.Agent_StatusDone);
                // 计算 Diff 对比（修改 vs 修改前）
                try { ComputeDiff(); } catch { }
                // 任务自然完成：清除 checkpoint
                ClearCheckpoint();
                ResultReady?.Invoke(finalMessage);
            }
            finally
            {
                ClearCheckpoint();
                IsAgentRunning = false;
            }
        }

        // ============================================================
        // === Prompt 构造 ===
        // ============================================================
        private string BuildSystemPrompt(string requirement)
        {
            // 动态工具描述（从 ToolRegistry 获取，含 Skills）
            string toolDescriptions = _toolRegistry.BuildToolDescriptions();
            string skillCatalog = _skillManager.GetSkillCatalog();

            string langMode = WordOllama.Forms.SharedSettings.LanguageMode ?? "";
            bool isEn = langMode == "English";

            string langRequirement = "";
            if (langMode == "Chinese")
                langRequirement = "\n- **语言要求**：请始终用中文回复用户。";
            else if (langMode == "English")
                langRequirement = "\n- **Language**: Always respond in English.";

            // 全文优先策略
            string readStrategy;
            if (_documentSnapshot != null && _documentSnapshot.Contains("已全文加载"))
            {
                readStrategy = isEn
                    ? "## Reading Strategy\n- **Full text is already in the snapshot above!** Do NOT call get_doc_overview, read_large_chunk, or read_paragraphs — the entire document is already visible to you.\n- **Go straight to analysis**: Review the content directly, identify issues, and call add_comment or replace_exact_text as needed."
                    : "## 阅读策略\n- **文档全文已在上方快照中！** 不要调用 get_doc_overview、read_large_chunk 或 read_paragraphs — 全文已经完整呈现在你面前。\n- **直接开始审查**：直接分析已有内容，发现问题后使用 add_comment 或 replace_exact_text。";
            }
            else
            {
                readStrategy = isEn
                    ? "## Reading Strategy\n- **Read in bulk first**: Start with `get_doc_overview` to understand the document, then use `read_large_chunk(start_paragraph: 1)` to read large blocks (50 paragraphs / 10,000+ words) at once, instead of reading a few paragraphs at a time with `read_paragraphs`.\n- **Map long documents first**: For documents over 100 paragraphs (20+ pages), call `build_semantic_map()` first to get an overview map, then use `read_large_chunk` to read specific regions of interest.\n- **Minimize round-trips**: Get as much information as possible in each observation. When reading, err on the side of reading more — the tool will auto-truncate long results.\n- **Think globally**: Read the full document before making analysis or edits. Build a global terminology list and logic framework, catch cross-paragraph contradictions."
                    : "## 阅读策略建议\n- **优先大块读取**：第一步使用 `get_doc_overview` 了解文档概况，然后直接使用 `read_large_chunk(start_paragraph: 1)` 一次性读入大量内容（50段/10000+字），而不是用 `read_paragraphs` 几段几段地看。\n- **超长文档先画地图**：如果文档超过 100 段（约 20+ 页），第一步先调用 `build_semantic_map()` 获取全文语义地图，定位感兴趣的区域，再用 `read_large_chunk` 精读目标区域。\n- **减少往返**：尽量在一次 Observation 中获取足够的信息，避免在简单的信息获取上浪费任务轮数。读取时宁可多读也不要少读。\n- **全局思维**：读完全文后再做分析和修改。建立全局术语表和逻辑框架，找出跨段落的矛盾。";
            }

            if (!isEn)
                return $@"你是一个强大的微软 Word AI 智能助理。你可以通过调用工具来阅读、编辑、排版和审查当前打开的 Word 文档。
请严格遵循 ReAct 模式：先输出 thought（思考推理），再输出 action（行动），不要跳过 thought。

## 当前文档内容快照
{_documentSnapshot}

## 可用工具 (每次只能调用一个)
{toolDescriptions}
{_toolRegistry.GetAllTools().Count() + 1}. finish(message) — 认为用户需求已经完全满足时调用，message 写总结汇报给用户。调用 finish 时，params 中只需 message 字段。

## 扩展技能库 (Skills)
{skillCatalog}

如果用户的任务与某个扩展技能高度匹配，**务必第一步使用 read_skill 加载它**，然后严格按照技能指令编排工具操作。

## 重要规则
- 执行""写""操作（insert、replace、highlight）时，系统会自动开启修订模式，所有改动会被标记为修订。
- 请仔细观察每一步的结果，根据实际情况调整后续操作。
- **不要重复调用同一工具**：get_doc_overview 只需调用一次。如果文档为空，直接用 insert_text_at_end 插入内容。
- **失败重试策略**：如果遇到[执行异常]或[错误]，请认真阅读错误信息，修改 params 后再试，不要盲目重复相同的尝试。
- **消除冗余**：如果 action 设置为 finish，done 设为 true，不需要填写其他工具参数。
- **主动提问**：当文档中缺失关键信息、存在歧义、或需要用户做出决策时，使用 ask_human 工具向用户提问。不要自行猜测。
- **进度核对**：每次思考时简要总结当前已完成什么、还剩什么。你的历史观察结果已经保存在对话历史中 — 行动前请回顾。
- **记忆**：之前所有工具的执行结果都在对话历史中，你不需要重新读取已经看过的段落。{langRequirement}
- **严格禁止 — insert_text_at_end 使用规则**：严禁使用 insert_text_at_end 写入你的分析过程、思考步骤或中间推理。该工具只用于输出最终精炼内容（如润色后的全文、生成的文本）。思考过程只能写在 JSON 的 ""thought"" 字段中。

{readStrategy}

## 输出格式要求
你必须且只能输出一个合法的 JSON 对象，不要输出 Markdown 代码标记（不要用 ```json ```）：
{{
  ""thought"": ""分析目前的观察结果，决定下一步该用什么工具"",
  ""action"": ""工具名称"",
  ""params"": {{ ""参数名"": ""参数值"" }},
  ""done"": false
}}
如果任务已完成，action 请设为 ""finish""，done 设为 true。";

            return $@"You are a powerful Microsoft Word AI Assistant. You can read, edit, format, and review the currently open Word document by calling tools.
Follow the ReAct pattern strictly: output thought (reasoning) first, then action. Do not skip the thought step.

## Document Content Snapshot
{_documentSnapshot}

## Available Tools (call one at a time)
{toolDescriptions}
{_toolRegistry.GetAllTools().Count() + 1}. finish(message) — Call when the user's requirement is fully satisfied. message should be a summary for the user. When calling finish, only the message field is needed in params.

## Extended Skills
{skillCatalog}

If the user's task closely matches an extended skill, **you MUST use read_skill to load it first**, then follow the skill's instructions strictly.

## Important Rules
- When performing write operations (insert, replace, highlight), the system automatically enables Track Changes mode. All modifications will be marked as revisions.
- Observe each step's results carefully and adjust subsequent operations accordingly.
- **Do not call the same tool repeatedly**: get_doc_overview only needs to be called once. If the document is empty, use insert_text_at_end directly.
- **Failure retry strategy**: If you encounter [execution exception] or [error], read the error message carefully, modify params, and retry. Do not blindly repeat the same attempt.
- **Eliminate redundancy**: If action is set to finish and done is true, no other tool parameters are needed.
- **Ask proactively**: When key information is missing, there is ambiguity, or user decisions are needed, use the ask_human tool to ask the user. Do not guess.
- **Progress check**: In each thought, briefly summarize what has been accomplished and what remains. Your observation history is preserved in this conversation — review it before acting.
- **Memory**: All previous tool results are available in this conversation history. You do NOT need to re-read content you've already seen.{langRequirement}
- **CRITICAL — insert_text_at_end rule**: NEVER use insert_text_at_end to write your analysis, thinking process, or step-by-step reasoning. It is ONLY for final polished content the user wants in their document. Write your thought process only in the JSON ""thought"" field.

{readStrategy}

## Output Format
You must and can only output a valid JSON object. Do NOT include Markdown code markers (no ```json ```):
{{
  ""thought"": ""Analyze the current observation and decide which tool to use next"",
  ""action"": ""tool_name"",
  ""params"": {{ ""param_name"": ""param_value"" }},
  ""done"": false
}}
If the task is completed, set action to ""finish"" and done to true.";
        }

        // ============================================================
        // === 执行工具 ===
        // ============================================================
        private string ExecuteToolSafe(string action, JObject parameters)
        {
            var dispatcher = Application.Current?.Dispatcher ?? _mainDispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                return dispatcher.Invoke(() => ExecuteToolCore(action, parameters));
            }
            return ExecuteToolCore(action, parameters);
        }

        private string ExecuteToolCore(string action, JObject parameters)
        {
            try
            {
                // 从 ToolRegistry 获取工具
                var tool = _toolRegistry.GetTool(action);
                if (tool != null)
                {
                    // 写操作自动开启修订模式
                    bool wasWrite = tool.IsWriteOperation;
                    bool oldTrackRevisions = _doc.TrackRevisions;
                    try
                    {
                        if (wasWrite)
                            _doc.TrackRevisions = true;

                        string result = tool.Execute(parameters, _doc, _app);

                        if (wasWrite)
                            result += "（已使用修订模式标记所有更改）";
                        return result;
                    }
                    finally
                    {
                        if (wasWrite)
                            _doc.TrackRevisions = oldTrackRevisions;
                    }
                }

                // 兼容 finish
                if (action == "finish")
                    return "[系统] 任务将由调用方处理完成。";

                return $"[错误] 不存在的工具：{action}。请检查可用工具列表。";
            }
            catch (Exception ex)
            {
                return $"[执行异常] 工具 {action} 报错: {ex.Message}。请调整参数后重试或换用其他工具。";
            }
        }

        // ============================================================
        // === 文档快照 ===
        // ============================================================
        private string BuildDocumentSnapshot(Word.Document doc)
        {
            int paraCount = doc.Paragraphs.Count;
            if (paraCount == 0) return "（空文档）";

            int totalChars = 0;
            for (int i = 1; i <= paraCount; i++)
                totalChars += (doc.Paragraphs[i].Range.Text ?? "").Length;

            // 直接全文加载（文档不大时）
            if (totalChars <= 8000)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"（文档共 {paraCount} 段，约 {totalChars} 字符，已全文加载）");
                sb.AppendLine("<document>");
                for (int i = 1; i <= paraCount; i++)
                {
                    string text = (doc.Paragraphs[i].Range.Text ?? "").TrimEnd('\r', '\x07');
                    if (!string.IsNullOrWhiteSpace(text))
                        sb.AppendLine($"[段落{i}] {text}");
                }
                sb.AppendLine("</document>");
                sb.AppendLine();
                sb.AppendLine("[系统提示]：上述快照已包含文档全文！请勿再调用 read_large_chunk 或 get_doc_overview 工具，直接开始审查分析！");
                return sb.ToString();
            }

            // 文档较大时只取大纲骨架
            var skeleton = new StringBuilder();
            skeleton.AppendLine($"（文档共 {paraCount} 段，约 {totalChars} 字符，以下为骨架导航）");
            skeleton.AppendLine("<outline>");
            for (int i = 1; i <= paraCount; i += 10)
            {
                int end = Math.Min(i + 9, paraCount);
                string firstText = (doc.Range(doc.Paragraphs[i].Range.Start, doc.Paragraphs[end].Range.End).Text ?? "").TrimEnd('\r', '\x07')
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                string briefText = firstText.Length > 60 ? firstText.Substring(0, 60) + "..." : firstText;
                if (string.IsNullOrWhiteSpace(briefText)) briefText = "（空段落）";
                skeleton.AppendLine($"- [{i}-{end}段] {briefText}");
            }
            skeleton.AppendLine("</outline>");
            skeleton.AppendLine("[系统提示]：上述仅为文档大纲骨架，请使用 read_large_chunk 获取正文细节。");
            return skeleton.ToString();
        }

        // ============================================================
        // === Tool Call 解析 ===
        // ============================================================
        private ToolCallInfo? ParseToolCall(string response)
        {
            // 格式: [TOOL_CALL]\nname: xxx\narguments: {...}，标记前可有思考文字（见 ExtractThoughtFromToolResponse）
            int marker = response.IndexOf("[TOOL_CALL]");
            if (marker < 0) return null;

            try
            {
                var lines = response.Substring(marker).Split('\n');
                string name = null;
                string argsJson = null;

                foreach (var line in lines)
                {
                    if (line.StartsWith("name:")) name = line.Substring(5).Trim();
                    if (line.StartsWith("arguments:")) argsJson = line.Substring(10).Trim();
                }

                if (string.IsNullOrEmpty(name)) return null;

                var args = string.IsNullOrEmpty(argsJson) ? new JObject() : JObject.Parse(argsJson);

                return new ToolCallInfo(name, args);
            }
            catch
            {
                return null;
            }
        }

        // 从 tool call 响应中提取 thought（第一段之前的内容）
        private string ExtractThoughtFromToolResponse(string response)
        {
            if (string.IsNullOrEmpty(response)) return "";
            int bracketPos = response.IndexOf("[TOOL_CALL]");
            if (bracketPos > 0) return response.Substring(0, bracketPos).Trim();
            return "";
        }

        // ============================================================
        // === JSON 解析 ===
        // ============================================================
        private AgentDecision ParseDecision(string json)
        {
            try
            {
                string cleanedJson = null;

                // 策略 1：标记式 ```json ... ``` 或 ``` ... ``` 代码块
                var match = Regex.Match(json, @"```(?:json)?\s*(\{.*?\})\s*```", RegexOptions.Singleline);
                if (match.Success)
                {
                    cleanedJson = match.Groups[1].Value;
                }
                else
                {
                    // 策略 2：截取第一个 { 和最后一个 } 之间的内容（兼容 AI 带解释文本）
                    int firstBrace = json.IndexOf('{');
                    int lastBrace = json.LastIndexOf('}');
                    if (firstBrace >= 0 && lastBrace > firstBrace)
                    {
                        cleanedJson = json.Substring(firstBrace, lastBrace - firstBrace + 1);
                    }
                    else
                    {
                        return null;
                    }
                }

                var decisionJson = JObject.Parse(cleanedJson);
                return new AgentDecision
                {
                    Thought = decisionJson["thought"]?.ToString() ?? "",
                    Action = decisionJson["action"]?.ToString() ?? "",
                    Params = decisionJson["params"] as JObject ?? new JObject(),
                    Done = decisionJson["done"]?.ToObject<bool>() ?? false
                };
            }
            catch (Exception ex)
            {
                Log($"⚠️ JSON 解析异常: {ex.Message}");
                return null;
            }
        }

        // ============================================================
        // === 辅助 ===
        // ============================================================
        private void ReportStatus(string msg) => StatusChanged?.Invoke(msg);
        private void Log(string msg) => LogEntry?.Invoke(msg);

        /// <summary>
        /// 检测危险命令（写操作、删除操作）
        /// </summary>
        private static bool IsDangerousCommand(string command, string args)
        {
            if (string.IsNullOrEmpty(command)) return false;

            string name = command.Trim().ToLowerInvariant();
            string subArgs = (args ?? "").Trim().ToLowerInvariant();

            // 危险命令检测
            var dangerPatterns = new[]
            {
                ("rm", "-rf"),
                ("rm", "-r"),
                ("rm", "-f"),
                ("rm", "/s"),
                ("del", "/f"),
                ("del", "/s"),
                ("rd", "/s"),
                ("rmdir", "/s"),
                ("remove-item", "-recurse"),
                ("remove-item", "-force"),
                ("rm", "-recurse"),
                ("rm", "-force"),
                ("format", ""),
                ("diskpart", ""),
                ("shutdown", "/s"),
                ("shutdown", "/r"),
                ("shutdown", "-s"),
                ("shutdown", "-r"),
            };

            foreach (var (cmd, flag) in dangerPatterns)
            {
                if (name == cmd)
                {
                    if (string.IsNullOrEmpty(flag) || subArgs.Contains(flag))
                        return true;
                }
            }

            // 模糊匹配：包含危险关键词的
            if (name.StartsWith("remove-") || name.StartsWith("clear-"))
                return true;
            if (name == "powershell" || name == "pwsh")
            {
                if (subArgs.Contains("remove-") || subArgs.Contains("rm ") || subArgs.Contains("del ") || subArgs.Contains("format"))
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// 获取工具结果的最大字符数：
        /// 优先使用工具级别的 MaxResultSizeChars，否则按模型上下文窗口估算
        /// </summary>
        private int GetToolMaxResultSize(string action)
        {
            // 优先查工具自身配置
            var tool = _toolRegistry.GetTool(action);
            if (tool != null && tool.MaxResultSizeChars != 0)
            {
                return tool.MaxResultSizeChars < 0 ? int.MaxValue : tool.MaxResultSizeChars;
            }
            return GetEffectiveMaxResultSize();
        }

        // WordOllama 支持多种 AI 模型。不同模型的上下文窗口大小不同，无法手动动态适配。
        private int GetEffectiveMaxResultSize()
        {
            int userLimit = WordOllama.Forms.SharedSettings.AgentMaxResultSize;
            if (userLimit > 0) return userLimit;
            // 默认按 context window 估算（单位：字符数，1 tok ≈ 3 字符）
            int estimated = GetModelContextWindow() * 3 - 8000;
            return Math.Max(2000, Math.Min(50000, estimated));
        }

        private static int GetModelContextWindow()
        {
            string aiMode = WordOllama.Forms.SharedSettings.AIMode ?? "";
            if (aiMode == "Ollama")
            {
                int maxTok = WordOllama.Forms.SharedSettings.OllamaMaxToken;
                return maxTok > 0 ? maxTok : 4096;
            }
            // DeepSeek / 其他云端模型，默认 256K
            return WordOllama.Forms.SharedSettings.OnlineContextWindow;
        }

        /// <summary>
        /// 上下文压缩：ChatHistory 过大时保留摘要 + 近期完整轮次
        /// 类似 Claude Code 的 context window management
        ///
        /// 核心思路：每一条 observation 都是"一次成功"的记录，
        /// agent 需要直观地看到"哪些操作已经做过、做了什么"，
        /// 而不是只看到详细结果。这样它才不会重复执行已成功的步骤。
        /// </summary>
        private void CompressChatHistoryIfNeeded()
        {
            // 计算当前历史的总字符数
            int totalChars = 0;
            foreach (var msg in _chatHistory)
            {
                if (msg.TryGetValue("content", out var c) && c != null)
                    totalChars += c.Length;
            }

            int estimatedTokens = totalChars / 3; // 粗略估计：3字符=1token
            int maxTokens = (int)(GetModelContextWindow() * 0.7);

            if (estimatedTokens <= maxTokens) return;

            const int keepRecent = 4; // 为了更好地保留操作上下文，最近保留2轮交互（4条消息）
            const int systemCount = 2;
            int recentStart = _chatHistory.Count - keepRecent;
            if (recentStart <= systemCount) return;

            bool isEn = (WordOllama.Forms.SharedSettings.LanguageMode ?? "") == "English";

            // --- 构建已完成操作列表 ---
            var actionLogLines = new List<string>();
            for (int i = systemCount; i < recentStart; i++)
            {
                var msg = _chatHistory[i];
                string content = msg["content"];
                if (content.StartsWith("[系统] 工具 ") && content.Contains(" 执行结果"))
                {
                    // 提取工具名（"[系统] 工具 " 长度为 8）
                    int nameEnd = content.IndexOf(" 执行结果");
                    string toolName = content.Substring(8, nameEnd - 8).Trim();

                    // 提取执行结果的第一行（跳过 "执行结果 (Observation):"）
                    string firstResultLine = "";
                    int resultStart = content.IndexOf("):\n");
                    if (resultStart > 0 && resultStart + 3 < content.Length)
                    {
                        string rest = content.Substring(resultStart + 3).TrimStart();
                        int newlinePos = rest.IndexOf('\n');
                        firstResultLine = newlinePos > 0 ? rest.Substring(0, newlinePos).Trim() : rest.Substring(0, Math.Min(80, rest.Length)).Trim();
                        // 限制单行长度
                        if (firstResultLine.Length > 80) firstResultLine = firstResultLine.Substring(0, 80) + "...";
                    }
                    actionLogLines.Add($"  {toolName} → {firstResultLine}");
                }
            }

            // --- 构建新的摘要消息 ---
            string summary;
            if (actionLogLines.Count > 0)
            {
                if (isEn)
                {
                    summary = $"[System] Previous operations (results compressed to save space):\n{string.Join("\n", actionLogLines)}\n\nFull records of the most recent {keepRecent / 2} rounds are preserved below.";
                }
                else
                {
                    summary = $"[系统压缩] 此前完成的操作（详细结果已压缩，留操作日志）：\n{string.Join("\n", actionLogLines)}\n\n最近 {keepRecent / 2} 轮完整记录见下方。";
                }
            }
            else
            {
                summary = isEn
                    ? "[System] Previous conversation rounds compressed."
                    : "[系统] 旧的对话轮次已压缩。";
            }

            // 移除系统提示之后的所有消息（保留 systemCount 条系统消息 + 最近 keepRecent 条）
            int toRemove = recentStart - systemCount;
            _chatHistory.RemoveRange(systemCount, toRemove);
            _chatHistory.Insert(systemCount, new Dictionary<string, string> { { "role", "user" }, { "content", summary } });

            // 重新估算
            int newTotalChars = 0;
            foreach (var msg in _chatHistory)
            {
                if (msg.TryGetValue("content", out var c) && c != null)
                    newTotalChars += c.Length;
            }

            Log($"📦 上下文压缩：{toRemove} 条 → ActionLog（{estimatedTokens}→{newTotalChars / 3} tok），保留最近 {keepRecent / 2} 轮完整记录");
        }

        // ============================================================
        // === 询问用户 ===
        // ============================================================
        internal void AskHumanQuestion(string question)
        {
            _pendingQuestion = question;
            _pendingResponse = new TaskCompletionSource<string>();
            ReportStatus("🤖 AI 需要您的输入...");
            QuestionAsked?.Invoke(question);
        }

        public void SetUserResponse(string response)
        {
            var tcs = _pendingResponse;
            _pendingResponse = null;
            _pendingQuestion = null;
            if (tcs == null) return;
            tcs.TrySetResult(response ?? "（用户未回答）");
        }

        public string PendingQuestion => _pendingQuestion;
        public bool IsWaitingForUser => _pendingResponse != null;

        // ============================================================
        // === 工具 ===
        // ============================================================
        /// <summary>
        /// 确保目标 Range 可见，供外部（Ribbon / Command Bar）调用
        /// </summary>
        public static void FocusOnRange(Word.Range range, Word.Application app)
        {
            try
            {
                range.Select();
                app.ActiveWindow.ScrollIntoView(range);
            }
            catch { }
        }

        #region Harness 安全工程 — Plan-Then-Execute

        /// <summary>
        /// 请求 AI 生成执行计划 → 呈现给用户确认 → 用户确认后才开始执行
        /// </summary>
        private async Task RequestAndConfirmPlan(string requirement)
        {
            _currentPlan = null;
            // AI 先判断是否需要计划
            string planRequest = WordOllama.Forms.SharedSettings.LanguageMode == "English"
                ? $"[System] Before executing the user's task, decide whether planning is needed.\n- If the request is **simple** (greeting, quick Q&A, trivial read, no multi-step editing needed), respond with only **[SIMPLE]** to skip planning.\n- If the request needs **multiple steps or document editing**, output a numbered execution plan prefixed with **[PLAN]**.\n\nThe user's requirement is: {requirement}"
                : $"[系统] 在正式执行任务前，先判断是否需要计划。\n- 如果用户需求**非常简单**（问候、快速问答、纯阅读、无需多步操作），直接回复 **[SIMPLE]** 跳过计划。\n- 如果需要**多步操作或文档编辑**，请输出清晰的执行计划，以编号列表形式输出，开头加 **[PLAN]** 标记。\n\n用户的需求是：{requirement}";

            var plannerMessages = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "role", "system" }, { "content", "你是一个 Word AI 助理，请在执行任务前先输出计划。仅输出计划内容，不要调用工具。" } },
                new Dictionary<string, string> { { "role", "user" }, { "content", planRequest } }
            };

            Log("📋 AI 正在判断是否需要执行计划...");
            ReportStatus("正在评估需求...");

            string planResponse;
            if (_callAIChatWithTools != null)
            {
                planResponse = await _callAIChatWithTools(plannerMessages, new JArray(), _ct);
            }
            else
            {
                planResponse = await _callAIChat(plannerMessages, _ct);
            }

            if (planResponse?.TrimStart().StartsWith("[SIMPLE]") == true)
            {
                Log("✅ AI 判定为简单需求，跳过计划。");
                return;
            }

            _currentPlan = planResponse?.Replace("[PLAN]", "").Trim() ?? "（无法生成计划）";
            Log($"📋 执行计划:\n{_currentPlan}");

            // 暂停等待用户确认
            _planConfirmation = new TaskCompletionSource<bool>();
            PlanReady?.Invoke(_currentPlan);

            bool confirmed = await _planConfirmation.Task;
            _ct.ThrowIfCancellationRequested();

            if (confirmed)
            {
                Log("✅ 用户已确认计划，开始执行。");
            }
            else
            {
                Log("⏸️ 用户暂未确认计划，等待修改需求...");
                // 等待用户通过聊天框发新消息
                AskHumanQuestion("请修改您的需求，或输入 \"go\" 直接执行：");
                string revised = await _pendingResponse.Task;
                _ct.ThrowIfCancellationRequested();
                if (revised.Trim().ToLower() != "go")
                {
                    // 重新生成计划
                    await RequestAndConfirmPlan(revised);
                }
                else
                {
                    Log("✅ 用户确认直接执行。");
                }
            }
        }

        /// <summary>
        /// 供 UI 回调：用户确认计划
        /// </summary>
        public void ConfirmPlan() => _planConfirmation?.TrySetResult(true);

        /// <summary>
        /// 供 UI 回调：用户拒绝计划
        /// </summary>
        public void RejectPlan() => _planConfirmation?.TrySetResult(false);

        public bool IsWaitingForPlanConfirmation =>
            _planConfirmation != null && !_planConfirmation.Task.IsCompleted;

        #endregion

        #region 文档对比与审计

        /// <summary>
        /// Agent 执行前的文档段落快照（用于计算 diff）
        /// </summary>
        private Dictionary<int, string> CaptureDocumentSnapshot()
        {
            var dict = new Dictionary<int, string>();
            try
            {
                for (int i = 1; i <= _doc.Paragraphs.Count; i++)
                {
                    string text = (_doc.Paragraphs[i].Range.Text ?? "").TrimEnd('\r', '\x07');
                    if (!string.IsNullOrWhiteSpace(text))
                        dict[i] = text;
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// 计算 Diff：对比执行前后的文档，生成结构化变更列表
        /// </summary>
        private void ComputeDiff()
        {
            try
            {
                var changes = new List<DiffChange>();
                var post = CaptureDocumentSnapshot();

                // 修改/删除的段落
                foreach (var kvp in _preSnapshot)
                {
                    if (!post.TryGetValue(kvp.Key, out string newText))
                    {
                        changes.Add(new DiffChange { Type = "删除", ParagraphIndex = kvp.Key, OldText = kvp.Value });
                        continue;
                    }
                    if (newText != kvp.Value)
                    {
                        changes.Add(new DiffChange { Type = "修改", ParagraphIndex = kvp.Key, OldText = kvp.Value, NewText = newText });
                    }
                }

                // 新增的段落
                foreach (var kvp in post)
                {
                    if (!_preSnapshot.ContainsKey(kvp.Key))
                    {
                        changes.Add(new DiffChange { Type = "新增", ParagraphIndex = kvp.Key, NewText = kvp.Value });
                    }
                }

                DiffChanges = changes;
                if (changes.Count > 0)
                    Log($"📊 文档变更统计：{changes.Count(c => c.Type == "新增")} 处新增、{changes.Count(c => c.Type == "修改")} 处修改、{changes.Count(c => c.Type == "删除")} 处删除");
            }
            catch { }
        }

        #endregion

        #region Accept/Reject(AI 修订建议)

        /// <summary>
        /// 接受所有 AI 修订
        /// </summary>
        public void AcceptAllRevisions()
        {
            try { _doc?.Revisions.AcceptAll(); } catch { }
        }

        /// <summary>
        /// 拒绝所有 AI 修订
        /// </summary>
        public void RejectAllRevisions()
        {
            try { _doc?.Revisions.RejectAll(); } catch { }
        }

        #endregion

        // ============================================================
        // === AGENT 断点恢复 / Checkpoint ===
        // ============================================================

        private static string GetCheckpointPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama");
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "agent_checkpoint.json");
        }

        public static bool HasCheckpoint()
        {
            return File.Exists(GetCheckpointPath());
        }

        public bool TryLoadCheckpoint(out string requirement)
        {
            requirement = null;
            try
            {
                string path = GetCheckpointPath();
                if (!File.Exists(path)) return false;
                string json = File.ReadAllText(path);
                var state = JsonConvert.DeserializeObject<AgentCheckpoint>(json);
                if (state?.ChatHistory == null || state.ChatHistory.Count == 0) return false;

                // 恢复 ChatHistory
                _chatHistory.Clear();
                _chatHistory.AddRange(state.ChatHistory);

                // 恢复里程碑
                _completedMilestones.Clear();
                if (state.CompletedMilestones != null)
                    foreach (var m in state.CompletedMilestones) _completedMilestones.Add(m);

                requirement = state.UserRequirement ?? "";
                return true;
            }
            catch { return false; }
        }

        private void SaveCheckpoint(int iteration, string requirement)
        {
            try
            {
                var state = new AgentCheckpoint
                {
                    ChatHistory = new List<Dictionary<string, string>>(_chatHistory),
                    CompletedMilestones = new List<string>(_completedMilestones),
                    CurrentIteration = iteration,
                    UserRequirement = requirement,
                    SavedAt = DateTime.Now,
                };
                string json = JsonConvert.SerializeObject(state, Formatting.Indented);
                File.WriteAllText(GetCheckpointPath(), json);
            }
            catch { }
        }

        private void ClearCheckpoint()
        {
            try
            {
                string path = GetCheckpointPath();
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
