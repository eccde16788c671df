// Stands for an Ollama / OpenAI-compatible model server on loopback (Ollama's /api/tags, /api/pull, /api/delete, /api/chat and /v1/chat/completions).
// Known models at start: llama3.2:3b, qwen3:8b, tinyllama-notools:1.1b, phi-nothink:2.7b; /api/pull adds one, /api/delete removes one.
// A reply is computed from the request: "[<model>] <last user text>" (+ " [image: N bytes]" when that turn carries an image).
// Tools offered and the last user text names one followed by a JSON object: the reply is that tool call.
// A model whose name contains "notools" answers a tools request with HTTP 400 "... does not support tools";
// "nothink" answers an Ollama think request with HTTP 400 "... does not support thinking"; an unknown model gets 404.
// Thinking asked for (Ollama "think", OpenAI "reasoning_effort"): message.thinking / message.reasoning_content says what it thought about.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    public sealed class StubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, DateTime> _models = new Dictionary<string, DateTime>();
        private int _counter;

        public string BaseUrl { get; }

        private StubServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}";
            foreach (var name in new[] { "llama3.2:3b", "qwen3:8b", "tinyllama-notools:1.1b", "phi-nothink:2.7b" })
                _models[name] = DateTime.UtcNow;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public static StubServer Start(int port)
        {
            var server = new StubServer(port);
            server._listener.Start();
            Task.Run(server.AcceptLoop);
            return server;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 11434;
            using (var server = Start(port))
            {
                Console.WriteLine("Model server stand-in listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                JObject json = body.Trim().Length > 0 ? JObject.Parse(body) : new JObject();
                string route = req.HttpMethod + " " + req.Url.AbsolutePath.TrimEnd('/');
                switch (route)
                {
                    case "GET /api/tags": Send(res, 200, Tags()); break;
                    case "POST /api/pull": Pull(res, ModelName(json)); break;
                    case "DELETE /api/delete": Delete(res, ModelName(json)); break;
                    case "POST /api/chat": OllamaChat(res, json); break;
                    case "POST /v1/chat/completions": OpenAIChat(req, res, json); break;
                    default: Send(res, 404, new JObject { ["error"] = "no route " + route }); break;
                }
            }
            catch (Exception ex)
            {
                try { Send(res, 500, new JObject { ["error"] = ex.Message }); } catch { }
            }
        }

        // ── Ollama model management ──

        private static string ModelName(JObject json)
        {
            string name = (json["model"] ?? json["name"])?.ToString() ?? "";
            return name.Length > 0 && !name.Contains(":") ? name + ":latest" : name;
        }

        private bool Known(string name)
        {
            lock (_models) return _models.ContainsKey(name);
        }

        private JObject Tags()
        {
            var list = new JArray();
            lock (_models)
            {
                foreach (var m in _models)
                {
                    // The parameter size comes from the tag ("8b" → 8B); the size is about 0.6 bytes a parameter.
                    var size = Regex.Match(m.Key, @":(\d+(?:\.\d+)?)b$");
                    double billions = size.Success ? double.Parse(size.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                    list.Add(new JObject
                    {
                        ["name"] = m.Key,
                        ["model"] = m.Key,
                        ["modified_at"] = m.Value.ToString("o"),
                        ["size"] = (long)(billions * 0.6e9),
                        ["digest"] = Digest(m.Key),
                        ["details"] = new JObject { ["format"] = "gguf", ["parameter_size"] = size.Success ? size.Groups[1].Value.ToUpperInvariant() + "B" : "" }
                    });
                }
            }
            return new JObject { ["models"] = list };
        }

        private void Pull(HttpListenerResponse res, string name)
        {
            if (name.Length == 0) { Send(res, 400, new JObject { ["error"] = "model is required" }); return; }
            res.StatusCode = 200;
            res.ContentType = "application/x-ndjson";
            res.SendChunked = true;
            using (var w = new StreamWriter(res.OutputStream, new UTF8Encoding(false)))
            {
                void Line(JObject o) { w.Write(o.ToString(Formatting.None) + "\n"); w.Flush(); }
                Line(new JObject { ["status"] = "pulling manifest" });
                // Real Ollama downloads the model's layers and reports their true sizes. This stub
                // stores nothing: it invents a total of 1 to 8 MiB from the name's length and
                // reports five steps (0, ¼, ½, ¾ and the full total) before listing the model.
                long total = (1L << 20) * (1 + name.Length % 8);
                for (long done = 0; done <= total; done += total / 4)
                    Line(new JObject { ["status"] = "pulling " + Digest(name).Substring(7, 12), ["digest"] = Digest(name), ["total"] = total, ["completed"] = done });
                Line(new JObject { ["status"] = "verifying sha256 digest" });
                Line(new JObject { ["status"] = "writing manifest" });
                lock (_models) _models[name] = DateTime.UtcNow;
                Line(new JObject { ["status"] = "success" });
            }
        }

        private void Delete(HttpListenerResponse res, string name)
        {
            bool removed;
            lock (_models) removed = _models.Remove(name);
            if (removed) Send(res, 200, null);
            else Send(res, 404, new JObject { ["error"] = $"model '{name}' not found" });
        }

        // ── Chat ──

        /// <summary>The last user turn: its text and the byte count of any image it carries.</summary>
        private static (string Text, int ImageBytes) LastUserTurn(JArray messages)
        {
            var turn = messages?.LastOrDefault(m => (string)m["role"] == "user");
            if (turn == null) return ("", 0);
            int bytes = 0;
            string text;
            if (turn["content"] is JArray parts)
            {
                // OpenAI content parts: text parts and image_url parts holding a data: URL.
                text = string.Join("\n", parts.Where(p => (string)p["type"] == "text").Select(p => (string)p["text"]));
                foreach (var p in parts.Where(p => (string)p["type"] == "image_url"))
                {
                    string url = (string)p["image_url"]?["url"] ?? "";
                    bytes += Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1)).Length;
                }
            }
            else
            {
                text = (string)turn["content"] ?? "";
                foreach (var img in (turn["images"] as JArray) ?? new JArray())
                    bytes += Convert.FromBase64String((string)img).Length;
            }
            return (text, bytes);
        }

        private static string Reply(string model, (string Text, int ImageBytes) turn)
        {
            return $"[{model}] {turn.Text}" + (turn.ImageBytes > 0 ? $" [image: {turn.ImageBytes} bytes]" : "");
        }

        private static string Thought(string how, string text)
        {
            string gist = text.Length > 60 ? text.Substring(0, 60) : text;
            return $"Thinking ({how}) about: {gist}";
        }

        /// <summary>The tool the text names followed by a JSON object, with that object as its arguments.</summary>
        private static (string Name, JObject Args)? FindToolCall(JArray tools, string text)
        {
            foreach (var tool in tools ?? new JArray())
            {
                string name = (string)tool["function"]?["name"];
                if (string.IsNullOrEmpty(name)) continue;
                for (int at = text.IndexOf(name, StringComparison.Ordinal); at >= 0; at = text.IndexOf(name, at + 1, StringComparison.Ordinal))
                {
                    string rest = text.Substring(at + name.Length).TrimStart(' ', ':', '\t');
                    if (!rest.StartsWith("{")) continue;
                    try { return (name, JObject.Load(new JsonTextReader(new StringReader(rest)))); }
                    catch (JsonException) { }
                }
            }
            return null;
        }

        private void OllamaChat(HttpListenerResponse res, JObject json)
        {
            string model = ModelName(json);
            var tools = json["tools"] as JArray;
            var think = json["think"];
            if (!Known(model)) { Send(res, 404, new JObject { ["error"] = $"model \"{model}\" not found, try pulling it first" }); return; }
            if (tools?.Count > 0 && model.Contains("notools")) { Send(res, 400, new JObject { ["error"] = $"{model} does not support tools" }); return; }
            bool thinking = think != null && think.Type != JTokenType.Null && (think.Type != JTokenType.Boolean || (bool)think);
            if (thinking && model.Contains("nothink")) { Send(res, 400, new JObject { ["error"] = $"\"{model}\" does not support thinking" }); return; }

            var turn = LastUserTurn(json["messages"] as JArray);
            var message = new JObject { ["role"] = "assistant", ["content"] = Reply(model, turn) };
            if (thinking) message["thinking"] = Thought(think.Type == JTokenType.String ? (string)think : "think", turn.Text);
            var call = FindToolCall(tools, turn.Text);
            if (call != null)
            {
                message["content"] = "";
                message["tool_calls"] = new JArray(new JObject { ["function"] = new JObject { ["name"] = call.Value.Name, ["arguments"] = call.Value.Args } });
            }
            var reply = new JObject { ["model"] = model, ["created_at"] = DateTime.UtcNow.ToString("o"), ["message"] = message, ["done"] = true, ["done_reason"] = "stop" };
            if (json["stream"]?.Type == JTokenType.Boolean && !(bool)json["stream"]) { Send(res, 200, reply); return; }
            // Ollama streams unless told not to: one line with the message, then the closing line.
            res.ContentType = "application/x-ndjson";
            // Ollama streams a line for each generated piece, and its closing line also carries
            // timing and token counts. This stub sends the whole message in one line and leaves
            // those counts out.
            var first = (JObject)reply.DeepClone();
            first["done"] = false;
            first.Remove("done_reason");
            reply["message"] = new JObject { ["role"] = "assistant", ["content"] = "" };
            SendRaw(res, 200, first.ToString(Formatting.None) + "\n" + reply.ToString(Formatting.None) + "\n");
        }

        private void OpenAIChat(HttpListenerRequest req, HttpListenerResponse res, JObject json)
        {
            string model = (string)json["model"] ?? "";
            var tools = json["tools"] as JArray;
            string auth = req.Headers["Authorization"] ?? "";
            // Ollama's own /v1 endpoint ignores the API key. This stub rejects a request without a
            // non-empty Bearer value.
            if (!auth.StartsWith("Bearer ") || auth.Length <= 7) { Send(res, 401, OpenAIError("missing API key", "invalid_request_error")); return; }
            if (!Known(model) && !Known(model + ":latest")) { Send(res, 404, OpenAIError($"model \"{model}\" not found", "invalid_request_error")); return; }
            if (tools?.Count > 0 && model.Contains("notools")) { Send(res, 400, OpenAIError($"{model} does not support tools", "api_error")); return; }

            var turn = LastUserTurn(json["messages"] as JArray);
            var message = new JObject { ["role"] = "assistant", ["content"] = Reply(model, turn) };
            if (json["reasoning_effort"] != null) message["reasoning_content"] = Thought((string)json["reasoning_effort"], turn.Text);
            string finish = "stop";
            var call = FindToolCall(tools, turn.Text);
            if (call != null)
            {
                finish = "tool_calls";
                message["content"] = null;
                message["tool_calls"] = new JArray(new JObject
                {
                    ["id"] = "call_" + Interlocked.Increment(ref _counter),
                    ["type"] = "function",
                    ["function"] = new JObject { ["name"] = call.Value.Name, ["arguments"] = call.Value.Args.ToString(Formatting.None) }
                });
            }
            // Unlike OpenAI, this reply has no usage token counts, and a "stream" request still
            // gets this single JSON body rather than a stream of events.
            Send(res, 200, new JObject
            {
                ["id"] = "chatcmpl-" + Interlocked.Increment(ref _counter),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = model,
                ["choices"] = new JArray(new JObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish })
            });
        }

        private static JObject OpenAIError(string message, string type)
        {
            return new JObject { ["error"] = new JObject { ["message"] = message, ["type"] = type } };
        }

        private static string Digest(string name)
        {
            using (var sha = SHA256.Create())
                return "sha256:" + string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(name)).Select(b => b.ToString("x2")));
        }

        private static void Send(HttpListenerResponse res, int status, JObject body)
        {
            res.ContentType = "application/json; charset=utf-8";
            SendRaw(res, status, body?.ToString(Formatting.None) ?? "");
        }

        private static void SendRaw(HttpListenerResponse res, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            res.StatusCode = status;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.OutputStream.Close();
        }
    }
}
