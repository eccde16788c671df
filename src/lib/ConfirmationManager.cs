/*
 * Maps confirmation keys to suppression flags in AppConfig. ShouldPrompt reads a flag, and
 * SuppressPrompt sets one and saves at once. Only plan_confirmation and diff_review are known. Any
 * other key always prompts, and suppressing it changes nothing and writes nothing.
 */
using System;

namespace WordOllama.lib
{
    /// <summary>
    /// 确认对话框的“不再询问”状态，保存在设置中。
    /// </summary>
    public static class ConfirmationManager
    {
        /// <summary>
        /// 是否仍需弹出确认（用户选过“不再询问”则为 false）。
        /// </summary>
        public static bool ShouldPrompt(string key)
        {
            switch (key)
            {
                case "plan_confirmation": return !AppConfig.Instance.SuppressPlanConfirmation;
                case "diff_review": return !AppConfig.Instance.SuppressDiffReviewPrompt;
                default: return true;
            }
        }

        /// <summary>
        /// 记录“不再询问”并保存设置。
        /// </summary>
        public static void SuppressPrompt(string key)
        {
            switch (key)
            {
                case "plan_confirmation": AppConfig.Instance.SuppressPlanConfirmation = true; break;
                case "diff_review": AppConfig.Instance.SuppressDiffReviewPrompt = true; break;
                default: return;
            }
            // Save writes the whole config, so any other in-memory setting changes are persisted
            // at the same time.
            AppConfig.Save();
        }
    }
}
