/*
 * Plain data holders that carry agent state from step to step: per-paragraph diffs, parsed native
 * tool calls, one round's decision, and the checkpoint that is serialized so a run can resume.
 * None of them check their values, and callers fill and read the properties directly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib
{
    /// <summary>
    /// Agent 执行前后一个段落的变化（Type 为 "新增"、"修改" 或 "删除"）。
    /// </summary>
    public class DiffChange
    {
        public string Type { get; set; }
        public int ParagraphIndex { get; set; }
        public string OldText { get; set; }
        public string NewText { get; set; }
    }

    /// <summary>
    /// 一次原生 Tool Calling 解析出的工具名与参数。
    /// </summary>
    public struct ToolCallInfo
    {
        /// <summary>
        /// The pair cannot change after construction. A struct made with default has both Name and
        /// Args null.
        /// </summary>
        public ToolCallInfo(string name, JObject args)
        {
            Name = name;
            Args = args;
        }

        public string Name { get; }
        public JObject Args { get; }
    }

    /// <summary>
    /// Agent 一轮的决策：思考、动作、参数、是否完成。
    /// </summary>
    public class AgentDecision
    {
        public string Thought { get; set; }
        public string Action { get; set; }
        public JObject Params { get; set; }
        public bool Done { get; set; }
    }

    /// <summary>
    /// 断点文件 agent_checkpoint.json 的内容。
    /// </summary>
    public class AgentCheckpoint
    {
        public List<Dictionary<string, string>> ChatHistory { get; set; }
        public List<string> CompletedMilestones { get; set; }
        public int CurrentIteration { get; set; }
        public string UserRequirement { get; set; }
        public DateTime SavedAt { get; set; }
    }
}
