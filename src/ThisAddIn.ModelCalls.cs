/*
 * Routes the add-in's model requests to either Ollama or an OpenAI-compatible client, chosen from
 * AppConfig. GenerateModelSeletor sends a single user message and returns plain text, or null on
 * failure. The tool path turns the reply message into the text protocol that DocumentAgent reads,
 * flattening a tool call into a marker block. LanguageCheck only sets a one-shot language hint,
 * which the next single-turn call appends and then clears.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WordOllama.lib;

namespace WordOllama
{
    public partial class ThisAddIn
    {
        /// <summary>LanguageCheck 判定的回复语言（"Chinese"/"English"），只用于下一次 GenerateModelSeletor</summary>
        private string _replyLanguage;

        /// <summary>
        /// 单轮调用：mode 为 null 时使用全局模型；"IMG"/"HTML" 在对应模式不是 "Global" 时使用其自己的
        /// OpenAI 兼容模型、地址与 Key。失败时返回 null
        /// </summary>
        public async Task<string> GenerateModelSeletor(string prompt, string base64Image = null, string mode = null)
        {
            var config = AppConfig.Instance;
            // The hint is consumed here whether or not the call succeeds, so it affects exactly
            // one request.
            if (_replyLanguage != null)
            {
                // After LanguageCheck sees Chinese, the prompt gains the Chinese instruction; the
                // value "English" gives the English one.
                prompt += _replyLanguage == "Chinese" ? "\n\n请使用中文回答。" : "\n\nPlease answer in English.";
                _replyLanguage = null;
            }
            var messages = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "role", "user" }, { "content", prompt } }
            };

            try
            {
                // The IMG and HTML settings apply only when their mode is not "Global". Otherwise
                // the request falls through to the global Ollama or OpenAI-compatible choice
                // below.
                if (mode == "IMG" && config.IMGMode != "Global")
                {
                    return await new OpenAIFunctions.ChatGPTClient(config.IMGEndPoint, config.IMGAPIKey, config.IMGModel).ChatGPTChatAsync(messages, base64Image);
                }
                if (mode == "HTML" && config.HTMLMode != "Global")
                {
                    return await new OpenAIFunctions.ChatGPTClient(config.HTMLEndPoint, config.HTMLAPIKey, config.HTMLModel).ChatGPTChatAsync(messages, base64Image);
                }
                if (config.AIMode == "Ollama")
                {
                    return await OllamaFunctions.OllamaChatAsync(messages, base64Image);
                }
                // Any AIMode other than "Ollama" uses the OpenAI-compatible client.
                return await GlobalClient().ChatGPTChatAsync(messages, base64Image);
            }
            catch (Exception ex)
            {
                // Callers treat null as failure; translatorUI has no try/catch around this call.
                System.Diagnostics.Debug.WriteLine("GenerateModelSeletor: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Agent 的普通对话（JSON ReAct）：返回回复文本，API 错误时返回 "[API 错误] …"
        /// </summary>
        public Task<string> GenerateModelSeletorChat(List<Dictionary<string, string>> chatHistory)
        {
            return GenerateModelSeletorChatWithTools(chatHistory, null, CancellationToken.None);
        }

        /// <summary>
        /// Agent 的原生工具调用。返回 DocumentAgent 解析的文本：
        /// "[TOOL_CALL]\nname: 工具\narguments: 单行 JSON"（前面可有思考文字）、模型不支持工具时 "[TOOL_CALL_NOT_SUPPORTED]"、
        /// 普通回复原样返回（tools 为空时即普通对话）、API 错误时 "[API 错误] …"。
        /// DocumentAgent.PendingImageBase64 随最后一条用户消息发送；ct 取消请求
        /// </summary>
        public async Task<string> GenerateModelSeletorChatWithTools(List<Dictionary<string, string>> chatHistory, JArray tools, CancellationToken ct)
        {
            // An empty tool array is treated as none, so the request goes out as plain chat.
            if (tools != null && tools.Count == 0) tools = null;
            // The image is read once before the call, and this method does not clear it.
            string image = DocumentAgent.PendingImageBase64;
            try
            {
                JObject message = AppConfig.Instance.AIMode == "Ollama"
                    ? await OllamaFunctions.ChatAsync(chatHistory, image, tools, ct)
                    : await GlobalClient().ChatAsync(chatHistory, image, tools, ct);

                string content = message["content"]?.ToString() ?? "";
                // Only the first tool call is kept; any others in the same reply are dropped.
                var call = (message["tool_calls"] as JArray)?.FirstOrDefault()?["function"];
                if (call == null) return content;

                // Ollama sends the arguments as an object, OpenAI-compatible servers as a JSON string.
                JToken args = call["arguments"];
                if (args?.Type == JTokenType.String) args = JToken.Parse((string)args);
                string thought = string.IsNullOrWhiteSpace(content) ? "" : content.Trim() + "\n";
                // Content " plan " with a call named read_doc and arguments {"id":1} gives
                // "plan\n[TOOL_CALL]\nname: read_doc\narguments: {"id":1}".
                return $"{thought}[TOOL_CALL]\nname: {call["name"]}\narguments: {(args ?? new JObject()).ToString(Formatting.None)}";
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The when filter lets errors raised after cancellation propagate instead of
                // becoming text. A model without tool support is detected only by the wording of
                // the exception message.
                if (tools != null && ex.Message.Contains("does not support tools")) return "[TOOL_CALL_NOT_SUPPORTED]";
                return "[API 错误] " + ex.Message;
            }
        }

        /// <summary>
        /// LanguageMode 为 "Auto" 时，根据样本判断是否为中文，下一次 GenerateModelSeletor 要求用该语言回答
        /// </summary>
        public Task LanguageCheck(string sample)
        {
            if (AppConfig.Instance.LanguageMode == "Auto" && !string.IsNullOrEmpty(sample))
            {
                // One CJK Unified Ideograph anywhere in the sample counts as Chinese, so "Hello
                // 世界" gives Chinese.
                _replyLanguage = sample.Any(c => c >= '\u4e00' && c <= '\u9fff') ? "Chinese" : "English";
            }
            return Task.CompletedTask;
        }

        private static OpenAIFunctions.ChatGPTClient GlobalClient()
        {
            var config = AppConfig.Instance;
            // A new client is built on every call, so changed settings take effect on the next
            // request.
            return new OpenAIFunctions.ChatGPTClient(config.ChatGPTEndPoint, config.ChatGPTKey, config.ChatGPTModel);
        }
    }
}
