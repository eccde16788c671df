/*
 * Bindable chat message holding a role, text and local timestamp, which ToApiFormat turns into the
 * role/content pair sent to Ollama.
 */
using System;
using System.Collections.Generic;

namespace WordOllama.Models
{
    /// <summary>
    /// 对话消息模型
    /// </summary>
    public class ChatMessage : ObservableModel
    {
        private ChatRole _role = ChatRole.User;
        private string _content = "";
        /// <summary>
        /// The timestamp defaults to the local creation time from DateTime.Now.
        /// </summary>
        private DateTime _timestamp = DateTime.Now;

        /// <summary>
        /// 消息角色
        /// </summary>
        public ChatRole Role
        {
            get => _role;
            set => SetProperty(ref _role, value);
        }

        /// <summary>
        /// 消息内容
        /// </summary>
        public string Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }

        /// <summary>
        /// 消息时间戳
        /// </summary>
        public DateTime Timestamp
        {
            get => _timestamp;
            set => SetProperty(ref _timestamp, value);
        }

        /// <summary>
        /// 转换为 Ollama API 格式的消息
        /// </summary>
        public Dictionary<string, string> ToApiFormat()
        {
            // The role is the enum name in lower case, so ChatRole.User gives "user". Content is
            // passed on unchanged.
            return new Dictionary<string, string>
            {
                { "role", Role.ToString().ToLower() },
                { "content", Content }
            };
        }
    }
}
