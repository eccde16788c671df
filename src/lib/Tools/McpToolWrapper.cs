using System;
using System.Linq;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    /// <summary>
    /// 把一个 MCP 服务器工具包装为 Agent 工具；Execute 通过 McpToolManager 同步调用 tools/call。
    /// </summary>
    public class McpToolWrapper : IAgentTool
    {
        private readonly McpToolInfo _tool;
        private readonly McpToolManager _manager;

        public McpToolWrapper(McpToolInfo tool, McpToolManager manager)
        {
            _tool = tool;
            _manager = manager;
        }

        public string Name => _tool.Name;

        /// <summary>
        /// 与内置工具一致的 "name(params) — 说明" 格式。
        /// </summary>
        public string Description
        {
            get
            {
                var props = (ParameterSchema["properties"] as JObject)?.Properties().Select(p => p.Name) ?? Enumerable.Empty<string>();
                return $"{_tool.Name}({string.Join(", ", props)}) — [MCP: {_tool.ServerName}] {_tool.Description}";
            }
        }

        // MCP tools act outside the document, so no revision tracking is switched on for them.
        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => false;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => _tool.InputSchema ?? new JObject { ["type"] = "object", ["properties"] = new JObject() };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            return _manager.CallTool(_tool, parameters);
        }
    }
}
