/*
 * Runs a chat window in which the user's text and the model's replies appear as bubbles in an
 * observable collection bound to the message list. A parallel list of role/content dictionaries
 * holds the conversation that is sent to the model. On load, and again after a confirmed clear,
 * the model name is read from configuration, a greeting bubble is shown and the history is
 * reseeded. Each send appends the user turn, posts the history without its seed entry to the
 * client chosen by AIMode, and then appends the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Input;
using WordOllama.lib;
using System.Windows.Controls;

namespace WordOllama.Forms
{
    public partial class ChatModeUI : Window
    {
        private string modelName;
        /// <summary>
        /// Holds the turns in order. Index 0 is always the seed assistant entry from
        /// ResetChatHistory, and SendMessages drops it before sending.
        /// </summary>
        private List<Dictionary<string, string>> chatHistory;

        // 气泡集合
        private readonly ObservableCollection<ChatBubbleItem> _bubbles = new ObservableCollection<ChatBubbleItem>();

        public Action CloseAction { get; set; }

        public ChatModeUI()
        {
            InitializeComponent();

            // 绑定到 ItemsControl
            chatMessages.ItemsSource = _bubbles;

            this.Loaded += Onload;
        }

        private void Onload(object sender, RoutedEventArgs e)
        {
            SetModelName();
            AddAIBubble("您好，请问今天有什么能帮到您？");
            ResetChatHistory();
            ThemeManager.ApplyTheme(Resources);
        }

        private void Reload()
        {
            // Unlike Onload, this does not reapply the theme; it only resets the bubbles and the
            // history.
            SetModelName();
            _bubbles.Clear();
            AddAIBubble("您好，我们又见面了。");
            ResetChatHistory();
        }

        private void ResetChatHistory()
        {
            // The seed entry sits at index 0 only so that SendMessages can drop it with Skip(1);
            // its text is never sent to the model.
            chatHistory = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string>
                {
                    { "role", "assistant" },
                    { "content", "您好！请问有什么能帮到您？" }
                }
            };
        }

        private void SetModelName()
        {
            // Any AIMode other than exactly "Ollama" selects the ChatGPT model name, which matches
            // the branch taken in SendMessages.
            modelName = AppConfig.Instance.AIMode == "Ollama" ? AppConfig.Instance.OllamaModel : AppConfig.Instance.ChatGPTModel;
            AIModelTextBlock.Text = $"{modelName}:空闲中";
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            SendMessages();
        }

        /// <summary>
        /// Buttons are disabled for the duration of the request so a second send or a clear cannot
        /// change chatHistory mid-call. Ctrl+Enter still reaches this method while a reply is
        /// pending, and returns while the send button is disabled.
        /// </summary>
        private async void SendMessages()
        {
            if (!SendButton.IsEnabled) return;
            // Blank input gets a local hint bubble and is neither added to chatHistory nor sent.
            if (string.IsNullOrWhiteSpace(UserInputTextBox.Text))
            {
                AddAIBubble("请输入内容后再发送！");
                return;
            }

            AIModelTextBlock.Text = $"{modelName}:正在输入中...";
            SendButton.IsEnabled = false;
            ClearChatButton.IsEnabled = false;
            typingIndicator.Visibility = Visibility.Visible;
            ScrollToBottom();

            // The text is captured before the Clear below, so the bubble, the history and the
            // request all use what the user typed.
            var userMessage = UserInputTextBox.Text;
            AddUserBubble(userMessage);
            chatHistory.Add(new Dictionary<string, string>
            {
                { "role", "user" },
                { "content", userMessage }
            });

            UserInputTextBox.Clear();

            try
            {
                // Example: on the second send the history holds seed, user1, assistant1, user2,
                // and Skip(1) sends the last three in that order.
                var messagesToSend = chatHistory.Skip(1).ToList();
                string reply;

                if (AppConfig.Instance.AIMode == "Ollama")
                {
                    reply = await OllamaFunctions.OllamaChatAsync(messagesToSend, null);
                }
                else
                {
                    // A new client is built on each send from the current endpoint, key and model,
                    // so changed settings apply to the next message.
                    var chatGPTClient = new OpenAIFunctions.ChatGPTClient(AppConfig.Instance.ChatGPTEndPoint, AppConfig.Instance.ChatGPTKey, AppConfig.Instance.ChatGPTModel);
                    reply = await chatGPTClient.ChatGPTChatAsync(messagesToSend, null);
                }

                AddAIBubble(reply);
                // 将 AI 回复保存到历史记录
                chatHistory.Add(new Dictionary<string, string>
                {
                    { "role", "assistant" },
                    { "content", reply }
                });
            }
            catch (Exception ex)
            {
                // On failure no assistant entry is added, so the user turn stays in chatHistory
                // and is sent again with the next message.
                AddAIBubble("错误: " + ex.Message);
            }
            finally
            {
                typingIndicator.Visibility = Visibility.Collapsed;
                // The await above does not use ConfigureAwait(false), so this code runs on the UI
                // thread and Invoke runs the delegate at once. The label and the buttons are
                // restored after both success and failure.
                Dispatcher.Invoke(() =>
                {
                    AIModelTextBlock.Text = $"{modelName}:空闲中";
                    SendButton.IsEnabled = true;
                    ClearChatButton.IsEnabled = true;
                    ScrollToBottom();
                });
            }
        }

        private void UserInputBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+Return sends; a plain Return is left to the text box.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                SendMessages();
                // Marking the event handled stops it from being processed further along its route.
                e.Handled = true;
            }
        }

        /// <summary>
        /// IsUser tells the bound ItemsControl which kind of bubble to show. Each add scrolls so
        /// that the newest bubble is visible.
        /// </summary>
        private void AddUserBubble(string text)
        {
            _bubbles.Add(new ChatBubbleItem
            {
                Content = text,
                IsUser = true
            });
            ScrollToBottom();
        }

        private void AddAIBubble(string text)
        {
            _bubbles.Add(new ChatBubbleItem
            {
                Content = text,
                IsUser = false
            });
            ScrollToBottom();
        }

        private void ClearChatButton_Click(object sender, RoutedEventArgs e)
        {
            // Only OK clears. Reload empties the bubbles and reseeds chatHistory, so the next send
            // carries no earlier turns.
            if (MessageBox.Show("确认清除全部记录吗？", "清除记录", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                Reload();
            }
        }

        private void ScrollToBottom()
        {
            // 直接滚动 ScrollViewer
            if (ChatScrollViewer != null)
            {
                ChatScrollViewer.ScrollToBottom();
            }
        }
    }
}
