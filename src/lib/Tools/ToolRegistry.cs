/*
 * Keeps the agent's tools and turns them into what the model is shown. DiscoverAndRegister creates
 * every concrete IAgentTool in this assembly that has a parameterless constructor. Register adds
 * other tools and replaces any tool of the same name, so names stay unique. BuildToolSchemas and
 * BuildToolDescriptions both walk the list in registration order. The schema array always ends
 * with a finish function that is not a registered tool, so GetTool("finish") gives null unless a
 * tool of that name was registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    /// <summary>
    /// 工具注册表：收集内置工具、技能工具和 MCP 工具，并生成系统提示所需的工具描述与 tools schema。
    /// </summary>
    public class ToolRegistry
    {
        private readonly List<IAgentTool> _tools = new List<IAgentTool>();

        /// <summary>
        /// 注册本程序集中所有带无参构造函数的内置工具。
        /// </summary>
        public void DiscoverAndRegister()
        {
            Type[] types;
            try { types = typeof(ToolRegistry).Assembly.GetTypes(); }
            // Types that fail to load (e.g. UI types whose assemblies are absent) are skipped.
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            foreach (var type in types)
            {
                if (!type.IsClass || type.IsAbstract || !typeof(IAgentTool).IsAssignableFrom(type)) continue;
                // Tools whose constructors take arguments, such as ReadSkillTool with its
                // SkillManager, are skipped here and must be passed to Register by the caller.
                if (type.GetConstructor(Type.EmptyTypes) == null) continue;
                Register((IAgentTool)Activator.CreateInstance(type));
            }
        }

        /// <summary>
        /// 注册工具；同名工具会替换先前注册的那个。
        /// </summary>
        public void Register(IAgentTool tool)
        {
            // Names are compared ordinally and case-sensitively. A replacement keeps the old
            // tool's position, so numbering and schema order do not change.
            int index = _tools.FindIndex(t => t.Name == tool.Name);
            if (index >= 0) _tools[index] = tool;
            else _tools.Add(tool);
        }

        /// <summary>按名称获取工具，未知名称返回 null。</summary>
        public IAgentTool GetTool(string name) => _tools.FirstOrDefault(t => t.Name == name);

        public IEnumerable<IAgentTool> GetAllTools() => _tools;

        /// <summary>
        /// 生成 OpenAI 风格的 tools 数组（含 finish）。
        /// </summary>
        public JArray BuildToolSchemas()
        {
            var schemas = new JArray();
            foreach (var tool in _tools)
                schemas.Add(BuildFunction(tool.Name, tool.Description, tool.ParameterSchema));

            schemas.Add(BuildFunction("finish", "finish(message) — 认为用户需求已经完全满足时调用，message 写总结汇报给用户。", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["message"] = new JObject { ["type"] = "string", ["description"] = "给用户的总结汇报" }
                },
                ["required"] = new JArray("message")
            }));
            return schemas;
        }

        /// <summary>
        /// 生成编号工具列表（"1. ..."），系统提示在其后追加 finish。
        /// </summary>
        public string BuildToolDescriptions()
        {
            // With two tools this gives "1. <first description>\n2. <second description>". The
            // finish entry is not included here.
            return string.Join("\n", _tools.Select((t, i) => $"{i + 1}. {t.Description}"));
        }

        private static JObject BuildFunction(string name, string description, JObject parameters)
        {
            return new JObject
            {
                ["type"] = "function",
                ["function"] = new JObject
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["parameters"] = parameters ?? new JObject { ["type"] = "object", ["properties"] = new JObject() }
                }
            };
        }
    }
}
