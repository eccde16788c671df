/*
 * Talks to any server with an OpenAI-style chat completions endpoint. Endpoint, key and model are
 * fixed per client, and the other options are read from AppConfig on each call. ChatGPTChatAsync
 * returns only the reply text. ChatAsync also sends tools and returns the first choice's message,
 * so callers can read tool calls and reasoning.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WordOllama.lib
{
    /// <summary>
    /// OpenAI 兼容接口
    /// </summary>
    public static class OpenAIFunctions
    {
        /// <summary>
        /// OpenAI 兼容客户端：endPoint 是完整的 chat/completions 地址，按原样使用
        /// </summary>
        public class ChatGPTClient
        {
            private readonly string _endPoint;
            private readonly string _apiKey;
            private readonly string _model;

            public ChatGPTClient(string endPoint, string apiKey, string model)
            {
                _endPoint = endPoint;
                _apiKey = apiKey;
                _model = model;
            }

            /// <summary>多轮对话，返回回复文本；base64Image 作为最后一条用户消息的 image_url；HTTP 错误时抛出异常</summary>
            public async Task<string> ChatGPTChatAsync(List<Dictionary<string, string>> messages, string base64Image = null)
            {
                var message = await ChatAsync(messages, base64Image, null, CancellationToken.None);
                return message["content"]?.ToString() ?? "";
            }

            /// <summary>发送对话（tools 为 null 时不带工具），返回 choices[0].message（content / reasoning_content / tool_calls）</summary>
            internal async Task<JObject> ChatAsync(List<Dictionary<string, string>> messages, string base64Image, JArray tools, CancellationToken ct)
            {
                var config = AppConfig.Instance;
                // Each message becomes a plain role/content pair. A missing key throws.
                var turns = new JArray(messages.Select(m => new JObject { ["role"] = m["role"], ["content"] = m["content"] }));
                var lastUser = turns.LastOrDefault(t => (string)t["role"] == "user");
                if (!string.IsNullOrEmpty(base64Image) && lastUser != null)
                {
                    // The MIME type is chosen from the leading characters of the base64 text. The
                    // one prefix checked is labelled JPEG, and everything else is sent as PNG.
                    string mime = base64Image.StartsWith("/9j/") ? "image/jpeg" : "image/png";
                    // The string content of the last user turn is replaced by a two-part array:
                    // the original text, then the image as a data URL.
                    lastUser["content"] = new JArray(
                        new JObject { ["type"] = "text", ["text"] = lastUser["content"] },
                        new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = $"data:{mime};base64,{base64Image}" } });
                }

                var body = new JObject
                {
                    ["model"] = _model,
                    ["messages"] = turns,
                    ["max_tokens"] = config.ChatGPTMaxToken,
                    ["temperature"] = config.ChatGPTTemperature
                };
                // reasoning_effort is sent only while thinking is enabled, and its value comes
                // unchanged from settings.
                if (config.ThinkingEnabled) body["reasoning_effort"] = config.ReasoningEffort;
                if (tools != null) body["tools"] = tools;

                var reply = await Utils.PostJsonAsync(_endPoint, body, _apiKey, ct);
                // Only the first choice is read. A reply without choices gives an empty message
                // and so empty text.
                var message = reply["choices"]?[0]?["message"] as JObject ?? new JObject();
                // DeepSeek-style servers name it reasoning_content, others reasoning.
                string reasoning = (message["reasoning_content"] ?? message["reasoning"])?.ToString();
                if (config.ThinkingEnabled && !string.IsNullOrEmpty(reasoning))
                    Globals.ThisAddIn?.ShowThinking(reasoning);
                return message;
            }
        }
    }
}
