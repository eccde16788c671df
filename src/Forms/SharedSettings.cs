/*
 * Exposes the add-in's settings as static properties that read from and write through to the
 * shared AppConfig instance, and also reads an embedded update log. Each getter falls back to a
 * fixed default when no instance exists. Each setter stores the value and saves the configuration
 * at once, and does nothing at all when there is no instance. The setters of AIMode and of the two
 * chat model names also refresh the ribbon labels after saving.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using WordOllama.lib;


namespace WordOllama.Forms
{
    /// <summary>
    /// 静态类：设置属性均为 AppConfig 的 getter/setter 代理
    /// </summary>
    public static class SharedSettings
    {
        /// <summary>获取更新日志（从嵌入资源读取）</summary>
        public static string UpdateLog
        {
            get
            {
                // The log is read again from the assembly's manifest resources on every get;
                // nothing is cached.
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = "WordOllama.Resources.updateLog.txt";

                // The name must match the embedded resource's manifest name exactly; otherwise the
                // stream is null and a FileNotFoundException is thrown.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        throw new FileNotFoundException("Resource not found", resourceName);
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }


        /// <summary>AI 模式（Ollama / ChatGPT）</summary>
        public static string AIMode
        {
            // For a string setting the default also applies when the stored value is null, because
            // ?? tests the property itself and not only the instance.
            get => AppConfig.Instance?.AIMode ?? "Ollama";
            set
            {
                if (AppConfig.Instance != null)
                {
                    // The value is stored and saved before ChangeLabel runs, and a failed label
                    // refresh undoes neither step.
                    AppConfig.Instance.AIMode = value;
                    AppConfig.Save();
                    ChangeLabel();
                }
            }
        }

        /// <summary>语言模式</summary>
        public static string LanguageMode
        {
            get => AppConfig.Instance?.LanguageMode ?? "Auto";
            // Unlike AIMode, changing the language mode or the theme saves without refreshing the
            // ribbon labels.
            set { if (AppConfig.Instance != null) { AppConfig.Instance.LanguageMode = value; AppConfig.Save(); } }
        }

        /// <summary>主题类型</summary>
        public static string themeType
        {
            get => AppConfig.Instance?.ThemeType ?? "Light";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.ThemeType = value; AppConfig.Save(); } }
        }

        // ── Ollama 设置 ──

        public static string OllamaEndPoint
        {
            // A null stored endpoint reads back as the built-in local default, never as null.
            get => AppConfig.Instance?.OllamaEndPoint ?? "http://localhost:11434";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.OllamaEndPoint = value; AppConfig.Save(); } }
        }

        public static string OllamaModel
        {
            // The result is never null: a missing instance or a missing stored model name both
            // give an empty string.
            get => AppConfig.Instance?.OllamaModel ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.OllamaModel = value; AppConfig.Save(); ChangeLabel(); } }
        }

        public static int OllamaMaxToken
        {
            // For value types the default applies only when AppConfig.Instance is null.
            // Instance?.OllamaMaxToken is an int? that is null only then, so a stored 0 reads back
            // as 0 and not as 4096.
            get => AppConfig.Instance?.OllamaMaxToken ?? 4096;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.OllamaMaxToken = value; AppConfig.Save(); } }
        }

        public static double OllamaTemperature
        {
            // In the same way, a stored 0.0 reads back unchanged; 0.5 appears only when there is
            // no instance.
            get => AppConfig.Instance?.OllamaTemperature ?? 0.5;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.OllamaTemperature = value; AppConfig.Save(); } }
        }

        public static bool IsOllamaModelRefresh
        {
            get => AppConfig.Instance?.IsOllamaModelRefresh ?? false;
            // Each assignment runs its own Save, so setting several properties in a row writes the
            // configuration once per property.
            set { if (AppConfig.Instance != null) { AppConfig.Instance.IsOllamaModelRefresh = value; AppConfig.Save(); } }
        }

        public static bool OllamaNetMode
        {
            get => AppConfig.Instance?.OllamaNetMode ?? false;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.OllamaNetMode = value; AppConfig.Save(); } }
        }

        // ── ChatGPT 设置 ──

        public static string ChatGPTEndPoint
        {
            get => AppConfig.Instance?.ChatGPTEndPoint ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.ChatGPTEndPoint = value; AppConfig.Save(); } }
        }

        public static string ChatGPTModel
        {
            get => AppConfig.Instance?.ChatGPTModel ?? "";
            // Like OllamaModel, this setter refreshes the labels on every assignment, whichever
            // AIMode is active.
            set { if (AppConfig.Instance != null) { AppConfig.Instance.ChatGPTModel = value; AppConfig.Save(); ChangeLabel(); } }
        }

        public static string ChatGPTKey
        {
            get => AppConfig.Instance?.ChatGPTKey ?? "";
            // The key is read and written through the same AppConfig path and Save call as every
            // other setting.
            set { if (AppConfig.Instance != null) { AppConfig.Instance.ChatGPTKey = value; AppConfig.Save(); } }
        }

        public static int ChatGPTMaxToken
        {
            // The fallbacks differ per backend: 1000 here against 4096 for Ollama, and either one
            // is used only when there is no instance.
            get => AppConfig.Instance?.ChatGPTMaxToken ?? 1000;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.ChatGPTMaxToken = value; AppConfig.Save(); } }
        }

        public static int OnlineContextWindow
        {
            get => AppConfig.Instance?.OnlineContextWindow ?? 256000;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.OnlineContextWindow = value; AppConfig.Save(); } }
        }

        public static double ChatGPTTemperature
        {
            get => AppConfig.Instance?.ChatGPTTemperature ?? 0.5;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.ChatGPTTemperature = value; AppConfig.Save(); } }
        }

        // ── 图像生成设置 ──

        public static string IMGModel
        {
            get => AppConfig.Instance?.IMGModel ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.IMGModel = value; AppConfig.Save(); } }
        }

        public static string IMGEndPoint
        {
            get => AppConfig.Instance?.IMGEndPoint ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.IMGEndPoint = value; AppConfig.Save(); } }
        }

        public static string IMGAPIKEY
        {
            // IMGAPIKEY maps to AppConfig.IMGAPIKey; the casing of the two names differs.
            get => AppConfig.Instance?.IMGAPIKey ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.IMGAPIKey = value; AppConfig.Save(); } }
        }

        /// <summary>图像生成模式</summary>
        public static string IMGMode
        {
            // IMGMode and HTMLMode both fall back to "Global" when there is no instance.
            get => AppConfig.Instance?.IMGMode ?? "Global";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.IMGMode = value; AppConfig.Save(); } }
        }

        // ── HTML 生成设置 ──

        public static string HTMLModel
        {
            get => AppConfig.Instance?.HTMLModel ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.HTMLModel = value; AppConfig.Save(); } }
        }

        public static string HTMLEndPoint
        {
            get => AppConfig.Instance?.HTMLEndPoint ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.HTMLEndPoint = value; AppConfig.Save(); } }
        }

        public static string HTMLAPIKEY
        {
            get => AppConfig.Instance?.HTMLAPIKey ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.HTMLAPIKey = value; AppConfig.Save(); } }
        }

        /// <summary>HTML 生成模式</summary>
        public static string HTMLMode
        {
            get => AppConfig.Instance?.HTMLMode ?? "Global";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.HTMLMode = value; AppConfig.Save(); } }
        }

        public static int AgentMaxIterations
        {
            get => AppConfig.Instance?.AgentMaxIterations ?? 20;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.AgentMaxIterations = value; AppConfig.Save(); } }
        }

        public static int AgentMaxResultSize
        {
            // Unlike the other numeric settings, this one falls back to 0.
            get => AppConfig.Instance?.AgentMaxResultSize ?? 0;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.AgentMaxResultSize = value; AppConfig.Save(); } }
        }

        public static bool SuppressAgentNotifications
        {
            get => AppConfig.Instance?.SuppressAgentNotifications ?? false;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.SuppressAgentNotifications = value; AppConfig.Save(); } }
        }

        public static bool LinterEnabled
        {
            get => AppConfig.Instance?.LinterEnabled ?? false;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.LinterEnabled = value; AppConfig.Save(); } }
        }

        public static string LinterModel
        {
            get => AppConfig.Instance?.LinterModel ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.LinterModel = value; AppConfig.Save(); } }
        }

        public static string LinterEndPoint
        {
            get => AppConfig.Instance?.LinterEndPoint ?? "";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.LinterEndPoint = value; AppConfig.Save(); } }
        }

        public static int LinterDebounceSeconds
        {
            get => AppConfig.Instance?.LinterDebounceSeconds ?? 30;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.LinterDebounceSeconds = value; AppConfig.Save(); } }
        }

        public static bool ThinkingEnabled
        {
            // This is the only boolean here whose fallback is true, so with no instance it reads
            // as enabled.
            get => AppConfig.Instance?.ThinkingEnabled ?? true;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.ThinkingEnabled = value; AppConfig.Save(); } }
        }

        public static string ReasoningEffort
        {
            get => AppConfig.Instance?.ReasoningEffort ?? "high";
            set { if (AppConfig.Instance != null) { AppConfig.Instance.ReasoningEffort = value; AppConfig.Save(); } }
        }

        public static bool SuppressPlanConfirmation
        {
            get => AppConfig.Instance?.SuppressPlanConfirmation ?? false;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.SuppressPlanConfirmation = value; AppConfig.Save(); } }
        }

        public static bool SuppressDiffReviewPrompt
        {
            get => AppConfig.Instance?.SuppressDiffReviewPrompt ?? false;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.SuppressDiffReviewPrompt = value; AppConfig.Save(); } }
        }

        public static bool SuppressErrorRecoveryPrompt
        {
            get => AppConfig.Instance?.SuppressErrorRecoveryPrompt ?? false;
            set { if (AppConfig.Instance != null) { AppConfig.Instance.SuppressErrorRecoveryPrompt = value; AppConfig.Save(); } }
        }
        /// <summary>
        /// Pushes the new mode or model name to the ribbon labels. Any exception is swallowed, so
        /// the calling setter still completes after its save.
        /// </summary>
        private static void ChangeLabel()
        {
            //防止设置界面加载时异常
            try
            {
                Globals.Ribbons.Ribbon1.ChangeRibbonLabels();
            }
            catch
            {
                return;
            }
        }

    }

}
