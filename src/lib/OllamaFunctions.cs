/*
 * Sends chat requests to an Ollama server's non-streaming chat endpoint. The body is built from
 * AppConfig on every call, so setting changes take effect immediately. OllamaChatAsync is the
 * text-only wrapper around ChatAsync. ChatAsync also accepts a tool list and returns the raw reply
 * message for tool calling.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WordOllama.lib
{
    /// <summary>
    /// Ollama 接口：POST {OllamaEndPoint}/api/chat（非流式）
    /// </summary>
    public static class OllamaFunctions
    {
        /// <summary>多轮对话，返回回复文本；base64Image 随最后一条用户消息发送；HTTP 错误时抛出异常</summary>
        public static async Task<string> OllamaChatAsync(List<Dictionary<string, string>> messages, string base64Image = null)
        {
            var message = await ChatAsync(messages, base64Image, null, CancellationToken.None);
            return message["content"]?.ToString() ?? "";
        }

        /// <summary>发送对话（tools 为 null 时不带工具），返回回复的 message（content / thinking / tool_calls）</summary>
        internal static async Task<JObject> ChatAsync(List<Dictionary<string, string>> messages, string base64Image, JArray tools, CancellationToken ct)
        {
            var config = AppConfig.Instance;
            // Only role and content are sent for each message. A message missing either key throws
            // when indexed.
            var turns = new JArray(messages.Select(m => new JObject { ["role"] = m["role"], ["content"] = m["content"] }));
            // The image is attached to the last user turn only. With no user turn, it is dropped
            // without notice.
            var lastUser = turns.LastOrDefault(t => (string)t["role"] == "user");
            if (!string.IsNullOrEmpty(base64Image) && lastUser != null)
                lastUser["images"] = new JArray(base64Image);

            var body = new JObject
            {
                ["model"] = config.OllamaModel,
                ["messages"] = turns,
                ["stream"] = false,
                ["think"] = config.ThinkingEnabled,
                // DocumentAgent reads OllamaMaxToken as the context window, so it is sent as num_ctx.
                ["options"] = new JObject { ["temperature"] = config.OllamaTemperature, ["num_ctx"] = config.OllamaMaxToken }
            };
            if (tools != null) body["tools"] = tools;

            string url = config.OllamaEndPoint.TrimEnd('/') + "/api/chat";
            JObject reply;
            try
            {
                reply = await Utils.PostJsonAsync(url, body, null, ct);
            }
            catch (HttpRequestException ex) when (config.ThinkingEnabled && ex.Message.Contains("does not support thinking"))
            {
                // A model without thinking refuses "think": true, so it is asked again without it.
                body.Remove("think");
                reply = await Utils.PostJsonAsync(url, body, null, ct);
            }

            // A reply without a message object yields an empty one, so callers reading content get
            // an empty string, not an exception.
            var message = reply["message"] as JObject ?? new JObject();
            string thinking = message["thinking"]?.ToString();
            // The reasoning is shown in the add-in only when thinking is enabled and the model
            // actually returned some. Either way, it stays in the returned message.
            if (config.ThinkingEnabled && !string.IsNullOrEmpty(thinking))
                Globals.ThisAddIn?.ShowThinking(thinking);
            return message;
        }
    }
}
