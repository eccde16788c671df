/*
 * Starts the external tool servers listed in mcp-servers.json, discovers their tools, and forwards
 * tool calls to them over each process's standard input and output. LoadConfigAndConnectAsync
 * reads the config and reuses or launches one process per distinct command line from a
 * process-wide cache. It gathers every server's tool list into a fresh manager and stops cached
 * processes that are no longer configured. CallTool then routes each call by the tool's ServerName
 * to that manager's connection. Each connection runs one request at a time under a lock and
 * matches replies by id. Its reader thread feeds output lines into a queue, which Request drains
 * against a deadline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib
{
    /// <summary>
    /// 一个 MCP 服务器的配置（mcp-servers.json 中的一项，设置窗口编辑）。
    /// </summary>
    public class McpServerConfig
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string Args { get; set; }
        /// <summary>
        /// Missing "enabled" in the file also means enabled (see ReadConfigs).
        /// </summary>
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// MCP 服务器提供的一个工具。
    /// </summary>
    public class McpToolInfo
    {
        public string ServerName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public JObject InputSchema { get; set; }
    }

    /// <summary>
    /// MCP 工具管理：启动 mcp-servers.json 中启用的 stdio 服务器，列出并调用它们的工具。
    /// 协议为按行分隔的 JSON-RPC 2.0（initialize、tools/list、tools/call）。
    /// </summary>
    public class McpToolManager
    {
        /// <summary>
        /// Applies to initialize and to every tools/list page, with each request getting the full
        /// timeout.
        /// </summary>
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(120);

        // Every task builds a new manager; running servers are kept by command line and reused,
        // so each task does not start (and leak) another set of processes.
        private static readonly Dictionary<string, McpServerConnection> _liveServers = new Dictionary<string, McpServerConnection>();

        /// <summary>
        /// Keyed by the configured Name. If two entries share a name, only the later connection is
        /// kept here, but both entries' tools stay in _tools and route to that later connection.
        /// </summary>
        private readonly Dictionary<string, McpServerConnection> _servers = new Dictionary<string, McpServerConnection>();
        private readonly List<McpToolInfo> _tools = new List<McpToolInfo>();

        /// <summary>已连接的服务器数。</summary>
        public int ServerCount => _servers.Count;

        /// <summary>
        /// Returns the live list, not a copy. The list is filled only while the manager is being
        /// built.
        /// </summary>
        public IEnumerable<McpToolInfo> GetDiscoveredTools() => _tools;

        /// <summary>
        /// 读取配置并连接所有启用的服务器；从不返回 null（无配置或全部失败时 ServerCount 为 0）。
        /// </summary>
        public static Task<McpToolManager> LoadConfigAndConnectAsync()
        {
            // Runs on a thread-pool thread because starting processes and waiting for their
            // handshake replies blocks, up to the start timeout per request.
            return Task.Run(() => LoadConfigAndConnect());
        }

        private static McpToolManager LoadConfigAndConnect()
        {
            var manager = new McpToolManager();
            string path = Path.Combine(AppConfig.ConfigDir, "mcp-servers.json");
            var configs = new List<McpServerConfig>();
            // ReadConfigs is lazy, so a malformed entry throws partway through this loop. Entries
            // added before it are still connected.
            try
            {
                foreach (var config in ReadConfigs(path))
                    configs.Add(config);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MCP] 配置读取失败: {ex.Message}");
            }

            // The whole connect pass holds the cache lock, so a concurrent load waits instead of
            // starting a second process for the same command line.
            lock (_liveServers)
            {
                var usedKeys = new HashSet<string>();
                foreach (var config in configs.Where(c => c.Enabled && !string.IsNullOrWhiteSpace(c.Command)))
                {
                    // The newline keeps command and arguments apart. For example, command "a b"
                    // with args "c" and command "a" with args "b c" get different keys.
                    string key = config.Command + "\n" + config.Args;
                    try
                    {
                        // A cached process that has exited is disposed and replaced. A running one
                        // is reused as it is, together with the tool list it reported when it
                        // started.
                        if (!_liveServers.TryGetValue(key, out var conn) || conn.HasExited)
                        {
                            conn?.Dispose();
                            _liveServers.Remove(key);
                            conn = McpServerConnection.Start(config.Command, config.Args);
                            _liveServers[key] = conn;
                        }
                        // The key is marked used only after a successful start, so a failed start
                        // leaves nothing cached under it.
                        usedKeys.Add(key);
                        manager._servers[config.Name] = conn;
                        // A tool without a name becomes an empty-named entry, and an inputSchema
                        // that is not an object becomes null.
                        foreach (var tool in conn.Tools)
                        {
                            manager._tools.Add(new McpToolInfo
                            {
                                ServerName = config.Name,
                                Name = tool["name"]?.ToString() ?? "",
                                Description = tool["description"]?.ToString() ?? "",
                                InputSchema = tool["inputSchema"] as JObject
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[MCP] 服务器 {config.Name} 连接失败: {ex.Message}");
                    }
                }

                // Servers no longer enabled in the configuration are stopped.
                foreach (var key in _liveServers.Keys.Where(k => !usedKeys.Contains(k)).ToList())
                {
                    _liveServers[key].Dispose();
                    _liveServers.Remove(key);
                }
            }
            return manager;
        }

        /// <summary>
        /// 逐项读取 mcp-servers.json（文件不存在时为空）；格式错误在枚举到该处时抛出，已读出的项保留。
        /// </summary>
        internal static IEnumerable<McpServerConfig> ReadConfigs(string path)
        {
            // Because this is an iterator, even the existence check runs only when enumeration
            // begins.
            if (!File.Exists(path)) yield break;
            foreach (var item in JArray.Parse(File.ReadAllText(path)))
            {
                // Missing fields become empty strings. An entry with a blank command is later
                // skipped by the connect loop.
                yield return new McpServerConfig
                {
                    Name = item["name"]?.ToString() ?? "",
                    Command = item["command"]?.ToString() ?? "",
                    Args = item["args"]?.ToString() ?? "",
                    Enabled = item["enabled"]?.ToObject<bool>() ?? true
                };
            }
        }

        /// <summary>
        /// 同步调用 tools/call，返回工具结果中的文本内容；失败时返回 "[错误]" 开头的文本。
        /// </summary>
        public string CallTool(McpToolInfo tool, JObject arguments)
        {
            // The lookup uses this manager's own map, so a server that failed to connect yields
            // error text, not an exception.
            if (!_servers.TryGetValue(tool.ServerName, out var conn))
                return $"[错误] MCP 服务器 {tool.ServerName} 未连接。";
            try
            {
                var result = conn.Request("tools/call", new JObject { ["name"] = tool.Name, ["arguments"] = arguments ?? new JObject() }, CallTimeout);
                // Text items are joined with newlines. Any other item is reduced to its type in
                // brackets, so an image item reads "[image]".
                var parts = (result["content"] as JArray ?? new JArray())
                    .Select(c => c["type"]?.ToString() == "text" ? c["text"]?.ToString() : $"[{c["type"]}]");
                string text = string.Join("\n", parts);
                // A reply marked isError keeps its text but gets the same prefix as a transport
                // failure, so callers see one error marker for both.
                return (bool?)result["isError"] == true ? "[错误] " + text : text;
            }
            catch (Exception ex)
            {
                // Timeouts, server exit and JSON-RPC error replies thrown by Request all come back
                // here as text instead of being thrown.
                return $"[错误] MCP 工具 {tool.Name} 调用失败: {ex.Message}";
            }
        }

        /// <summary>
        /// 一个 stdio MCP 服务器进程。请求用同步 I/O 完成，可在 UI 线程上调用而不会死锁。
        /// </summary>
        private sealed class McpServerConnection : IDisposable
        {
            private readonly Process _process;
            /// <summary>
            /// The output event handler fills this queue and only Request drains it. CompleteAdding
            /// at end of output lets a waiting Request notice that the process is gone.
            /// </summary>
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            /// <summary>
            /// Holds requests to one at a time, so one thread's wait can never take the reply meant
            /// for another request.
            /// </summary>
            private readonly object _sync = new object();
            private int _nextId;

            public List<JObject> Tools { get; } = new List<JObject>();

            public bool HasExited
            {
                // Any failure while querying the process counts as exited, so the cache replaces
                // the connection.
                get { try { return _process.HasExited; } catch { return true; } }
            }

            private McpServerConnection(Process process)
            {
                _process = process;
                // Output lines are queued from the reader thread; a request takes them with a timeout.
                _process.OutputDataReceived += (s, e) => { if (e.Data == null) _lines.CompleteAdding(); else _lines.Add(e.Data); };
                _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Debug.WriteLine("[MCP] " + e.Data); };
                // Reading begins only after both handlers are attached, so early output is not
                // missed.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            public static McpServerConnection Start(string command, string args)
            {
                var psi = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = args ?? "",
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                    StandardErrorEncoding = new UTF8Encoding(false)
                };
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // npx and npm-installed servers are .cmd shims, which only cmd.exe can run.
                    psi.FileName = "cmd.exe";
                    // Command and arguments are joined into one cmd.exe command line, so cmd's
                    // parsing rules apply to the arguments.
                    psi.Arguments = $"/c {command} {args}";
                }

                // Initialize completes the handshake. If it fails, the process is disposed before
                // the exception is rethrown, so it is not left running.
                var conn = new McpServerConnection(Process.Start(psi));
                try
                {
                    conn.Initialize();
                    return conn;
                }
                catch
                {
                    conn.Dispose();
                    throw;
                }
            }

            private void Initialize()
            {
                Request("initialize", new JObject
                {
                    ["protocolVersion"] = "2025-06-18",
                    ["capabilities"] = new JObject(),
                    ["clientInfo"] = new JObject { ["name"] = "WordOllama", ["version"] = "1.0" }
                }, StartTimeout);
                // This is sent as a notification without an id, so no reply is awaited. It is sent
                // only after initialize has answered.
                Send(new JObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" });

                string cursor = null;
                // Pages through tools/list until the server stops returning nextCursor, appending
                // every object entry from each page.
                do
                {
                    var listParams = new JObject();
                    if (cursor != null) listParams["cursor"] = cursor;
                    var result = Request("tools/list", listParams, StartTimeout);
                    foreach (var tool in (result["tools"] as JArray ?? new JArray()).OfType<JObject>())
                        Tools.Add(tool);
                    cursor = result["nextCursor"]?.ToString();
                } while (!string.IsNullOrEmpty(cursor));
            }

            public JToken Request(string method, JObject parameters, TimeSpan timeout)
            {
                lock (_sync)
                {
                    // Ids start at 1 and count up per connection. They are compared with reply ids
                    // as strings.
                    int id = ++_nextId;
                    Send(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
                    DateTime deadline = DateTime.UtcNow + timeout;
                    while (true)
                    {
                        TimeSpan remaining = deadline - DateTime.UtcNow;
                        // TryTake fails at once when output has ended and the queue is empty.
                        // IsCompleted tells that case apart from a plain timeout.
                        if (remaining <= TimeSpan.Zero || !_lines.TryTake(out string line, remaining))
                        {
                            if (_lines.IsCompleted) throw new IOException("MCP 服务器已退出。");
                            throw new TimeoutException($"MCP 服务器在 {timeout.TotalSeconds} 秒内未响应 {method}。");
                        }

                        JObject message;
                        try { message = JObject.Parse(line); }
                        catch { continue; } // not a JSON-RPC message (e.g. a stray log line)

                        if (message["method"] != null)
                        {
                            // A request from the server: answer ping, refuse anything else.
                            if (message["id"] != null)
                            {
                                Send(message["method"].ToString() == "ping"
                                    ? new JObject { ["jsonrpc"] = "2.0", ["id"] = message["id"], ["result"] = new JObject() }
                                    : new JObject { ["jsonrpc"] = "2.0", ["id"] = message["id"], ["error"] = new JObject { ["code"] = -32601, ["message"] = "Method not found" } });
                            }
                            continue;
                        }
                        // Replies carrying another id are dropped, such as a late answer to an
                        // earlier request that timed out.
                        if (message["id"]?.ToString() != id.ToString()) continue;
                        if (message["error"] != null)
                            throw new InvalidOperationException(message["error"]["message"]?.ToString() ?? message["error"].ToString());
                        // A reply without a result still counts as success and returns an empty
                        // object.
                        return message["result"] ?? new JObject();
                    }
                }
            }

            private void Send(JObject message)
            {
                // Written as UTF-8 bytes: net48's StandardInput writer uses the console code page.
                byte[] bytes = new UTF8Encoding(false).GetBytes(message.ToString(Formatting.None) + "\n");
                var stream = _process.StandardInput.BaseStream;
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }

            public void Dispose()
            {
                // Closing stdin first gives the server end of input. It is killed only if it has
                // not exited within two seconds.
                try { _process.StandardInput.Close(); } catch { }
                try { if (!_process.WaitForExit(2000)) _process.Kill(); } catch { }
                _process.Dispose();
            }
        }
    }
}
