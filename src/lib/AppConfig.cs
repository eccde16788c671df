/*
 * Holds every user setting in one JSON-serializable object. It is created from disk the first time
 * Instance is read, and Save writes the whole object back. Every property is public and read/write
 * with a default, so a key missing from the file keeps its default after deserialization. Instance
 * creation and Save share one lock, so a save cannot overlap the first load. Changes made through
 * setters stay in memory until Save is called.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace WordOllama.lib
{
    /// <summary>
    /// 设置存储：%LocalAppData%\WordOllama\config.json，首次访问 Instance 时加载一次，Save() 写回
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// DebugLogger and McpToolManager also use this folder, keeping debug.log and
        /// mcp-servers.json beside config.json.
        /// </summary>
        internal static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordOllama");
        private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");
        private static readonly object _lock = new object();
        private static AppConfig _instance;

        /// <summary>全局唯一的配置实例（never null）</summary>
        public static AppConfig Instance
        {
            get
            {
                lock (_lock)
                {
                    // Load runs only until it succeeds. After that the same object is returned, so
                    // an edit made through any reference is seen everywhere.
                    return _instance ?? (_instance = Load());
                }
            }
        }

        // Each default is the value SharedSettings falls back to when no config is loaded.
        public string AIMode { get; set; } = "Ollama";
        public string LanguageMode { get; set; } = "Auto";
        public string ThemeType { get; set; } = "Light";

        public string OllamaEndPoint { get; set; } = "http://localhost:11434";
        public string OllamaModel { get; set; } = "";
        public int OllamaMaxToken { get; set; } = 4096;
        public double OllamaTemperature { get; set; } = 0.5;
        public bool IsOllamaModelRefresh { get; set; } = false;
        public bool OllamaNetMode { get; set; } = false;

        public string ChatGPTEndPoint { get; set; } = "";
        public string ChatGPTModel { get; set; } = "";
        public string ChatGPTKey { get; set; } = "";
        public int ChatGPTMaxToken { get; set; } = 1000;
        public int OnlineContextWindow { get; set; } = 256000;
        public double ChatGPTTemperature { get; set; } = 0.5;

        public string IMGModel { get; set; } = "";
        public string IMGEndPoint { get; set; } = "";
        public string IMGAPIKey { get; set; } = "";
        public string IMGMode { get; set; } = "Global";

        public string HTMLModel { get; set; } = "";
        public string HTMLEndPoint { get; set; } = "";
        public string HTMLAPIKey { get; set; } = "";
        public string HTMLMode { get; set; } = "Global";

        public int AgentMaxIterations { get; set; } = 20;
        public int AgentMaxResultSize { get; set; } = 0;
        public bool SuppressAgentNotifications { get; set; } = false;

        public bool LinterEnabled { get; set; } = false;
        public string LinterModel { get; set; } = "";
        public string LinterEndPoint { get; set; } = "";
        public int LinterDebounceSeconds { get; set; } = 30;

        public bool ThinkingEnabled { get; set; } = true;
        public string ReasoningEffort { get; set; } = "high";

        public bool SuppressPlanConfirmation { get; set; } = false;
        public bool SuppressDiffReviewPrompt { get; set; } = false;
        public bool SuppressErrorRecoveryPrompt { get; set; } = false;

        /// <summary>自定义按钮设置（C1_Prompt…C4_Prompt、C1_label…、C1_Funt…）</summary>
        public Dictionary<string, string> CustomSettings { get; set; } = new Dictionary<string, string>();

        /// <summary>读取自定义设置；从未设置过的键返回 ""</summary>
        public object GetSetting(string key)
        {
            // A key stored with a null value also yields an empty string, so callers never get
            // null.
            return CustomSettings.TryGetValue(key, out var value) && value != null ? value : "";
        }

        /// <summary>写入自定义设置（需再调用 Save 持久化）</summary>
        public void SetSetting(string key, object value)
        {
            // Values are stored as text. A number or bool comes back in its ToString form, and
            // null becomes an empty string.
            CustomSettings[key] = value?.ToString() ?? "";
        }

        /// <summary>把当前配置写入 config.json</summary>
        public static void Save()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(ConfigDir);
                // The whole Instance is serialized, CustomSettings included. Monitor locks are
                // re-entrant, so reading Instance while holding this lock does not deadlock.
                File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(Instance, Formatting.Indented));
            }
        }

        /// <summary>读取 config.json；文件不存在或损坏时使用默认值</summary>
        internal static AppConfig Load()
        {
            try
            {
                // A file holding only the JSON literal null deserializes to null and falls back to
                // defaults. Only JsonException is swallowed. An I/O or access error while reading
                // goes up to whoever first touched Instance, and the next read of Instance tries
                // again.
                if (File.Exists(ConfigPath))
                    return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
            }
            catch (JsonException)
            {
            }
            return new AppConfig();
        }
    }
}
