using System;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    /// <summary>
    /// 向用户提问。DocumentAgent 自行处理 ask_human 动作，此处只提供名称与参数 schema。
    /// </summary>
    public class AskHumanTool : IAgentTool
    {
        public string Name => "ask_human";
        public string Description => "ask_human(question) — 当缺少关键信息、存在歧义或需要用户决策时，向用户提问并等待回答。";
        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => false;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["question"] = new JObject { ["type"] = "string", ["description"] = "要向用户提出的问题" }
            },
            ["required"] = new JArray("question")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            // Reached only if a caller runs the tool directly instead of through the agent loop.
            return "[错误] ask_human 由 Agent 直接向用户提问，不能作为普通工具执行。";
        }
    }
}
