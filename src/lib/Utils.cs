/*
 * Holds helpers shared by the model calls. PromptOptimizer asks the model chosen by
 * GenerateModelSeletor to rewrite a prompt. PostJsonAsync sends a JSON body over one static
 * HttpClient and returns the parsed JSON reply, or throws with the server's own error text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WordOllama.lib
{
    /// <summary>
    /// 通用工具：提示词优化，以及模型接口共用的 JSON POST
    /// </summary>
    public static class Utils
    {
        // One client for every model call; a long reply from a local model can take minutes.
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>请模型把提示词改写得更清晰；失败时返回原提示词</summary>
        public static async Task<string> PromptOptimizer(string prompt)
        {
            // A blank or null prompt comes back unchanged, without calling a model.
            if (string.IsNullOrWhiteSpace(prompt)) return prompt;
            string result = await Globals.ThisAddIn.GenerateModelSeletor(
                "你是一名提示词优化专家。请把下面的提示词改写得更清晰、具体、有条理，保持原意和原语言。只输出改写后的提示词。\n\n" + prompt);
            // An empty or whitespace reply falls back to the original prompt; otherwise the reply
            // is trimmed.
            return string.IsNullOrWhiteSpace(result) ? prompt : result.Trim();
        }

        /// <summary>
        /// POST 一个 JSON 请求并返回 JSON 回复；HTTP 错误时抛出 HttpRequestException，消息中带服务端的错误文本
        /// </summary>
        internal static async Task<JObject> PostJsonAsync(string url, JObject body, string apiKey, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(apiKey))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                using (var response = await _httpClient.SendAsync(request, ct))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // Ollama puts the error text in "error", OpenAI-compatible servers in "error.message".
                        string detail = text;
                        try
                        {
                            var error = JObject.Parse(text)["error"];
                            // For {"error":"model not found"} the detail is "model not found". For
                            // {"error":{"message":"bad key"}} it is "bad key". A body without
                            // "error" keeps the raw text, and so does one that is not JSON, whose
                            // parse exception is caught below.
                            detail = ((error as JObject)?["message"] ?? error)?.ToString() ?? text;
                        }
                        catch (JsonException)
                        {
                        }
                        // For example "404 Not Found: model not found".
                        throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {detail}");
                    }
                    // A success body that is not a JSON object throws a JsonReaderException to the
                    // caller.
                    return JObject.Parse(text);
                }
            }
        }
    }
}
