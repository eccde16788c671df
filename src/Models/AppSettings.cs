/*
 * Bindable copy of user settings whose setters go through SetProperty, with defaults Auto, Light,
 * diff check off, 中文 and 20 agent rounds. LoadFromSettings pulls values from the shared
 * AppConfig.Instance. SaveToSettings writes them back and persists them through AppConfig.Save.
 * Edits made between the two calls reach AppConfig only when SaveToSettings runs.
 */
using WordOllama.lib;

namespace WordOllama.Models
{
    /// <summary>
    /// 应用程序设置模型
    /// </summary>
    public class AppSettings : ObservableModel
    {
        private string _languageMode = "Auto";
        private string _themeType = "Light";
        /// <summary>
        /// Neither LoadFromSettings nor SaveToSettings reads or writes DiffCheckEnabled or
        /// SelectedLanguage. A load leaves their in-memory values as they are, and a save does not
        /// persist them.
        /// </summary>
        private bool _diffCheckEnabled = false;
        private string _selectedLanguage = "中文";
        private int _agentMaxIterations = 20;

        /// <summary>
        /// 语言模式 (Auto/Chinese/English)
        /// </summary>
        public string LanguageMode
        {
            get => _languageMode;
            set => SetProperty(ref _languageMode, value);
        }

        /// <summary>
        /// 主题类型 (Light/Dark)
        /// </summary>
        public string ThemeType
        {
            get => _themeType;
            set => SetProperty(ref _themeType, value);
        }

        /// <summary>
        /// 差异对比是否启用
        /// </summary>
        public bool DiffCheckEnabled
        {
            get => _diffCheckEnabled;
            set => SetProperty(ref _diffCheckEnabled, value);
        }

        /// <summary>
        /// 选择的翻译目标语言
        /// </summary>
        public string SelectedLanguage
        {
            get => _selectedLanguage;
            set => SetProperty(ref _selectedLanguage, value);
        }

        /// <summary>
        /// Agent 最大循环轮数
        /// </summary>
        public int AgentMaxIterations
        {
            get => _agentMaxIterations;
            set => SetProperty(ref _agentMaxIterations, value);
        }

        /// <summary>
        /// 从 AppConfig 加载设置
        /// </summary>
        public void LoadFromSettings()
        {
            var config = AppConfig.Instance;
            LanguageMode = config.LanguageMode;
            ThemeType = config.ThemeType;
            // Only these three values are copied in, and each one goes through its property setter
            // rather than the field.
            AgentMaxIterations = config.AgentMaxIterations;
        }

        /// <summary>
        /// 保存设置到 AppConfig
        /// </summary>
        public void SaveToSettings()
        {
            var config = AppConfig.Instance;
            config.LanguageMode = LanguageMode;
            config.ThemeType = ThemeType;
            config.AgentMaxIterations = AgentMaxIterations;
            // Save runs after all three assignments, so a single call persists them together.
            AppConfig.Save();
        }
    }
}
