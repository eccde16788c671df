/*
 * Keeps a running chat transcript and sends the whole history to a chat model on each send.
 * SendAsync appends the user's message, converts every message in Messages to the API format, and
 * routes the list either to the Ollama helper or to a ChatGPT client built from the config,
 * depending on the mode string. The reply is appended as an assistant message and passed to
 * ResponseReceived. IsProcessing brackets the call so the send command and the IsNotProcessing
 * binding reflect the busy state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WordOllama.lib;
using WordOllama.Models;

namespace WordOllama.ViewModels
{
    public class ChatViewModel : ObservableModel
    {
        /// <summary>
        /// Only Mode and the three ChatGPT settings are read from this, and only inside SendAsync.
        /// </summary>
        private readonly AiProviderConfig _aiConfig;

        private ObservableCollection<ChatMessage> _messages = new ObservableCollection<ChatMessage>();
        public ObservableCollection<ChatMessage> Messages
        {
            get => _messages;
            set => SetProperty(ref _messages, value);
        }

        private string _inputText = "";
        public string InputText
        {
            get => _inputText;
            set => SetProperty(ref _inputText, value);
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                SetProperty(ref _isProcessing, value);
                // IsNotProcessing is computed, so its change has to be announced here by hand
                // whenever IsProcessing is set.
                OnPropertyChanged(nameof(IsNotProcessing));
            }
        }

        public bool IsNotProcessing => !IsProcessing;

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public RelayCommand SendCommand { get; }
        public RelayCommand ClearCommand { get; }

        public ChatViewModel(AiProviderConfig aiConfig)
        {
            _aiConfig = aiConfig;
            // Can-execute mirrors the guard at the top of SendAsync: no send while busy or while
            // the input is blank.
            SendCommand = new RelayCommand(async () => await SendAsync(), () => !IsProcessing && !string.IsNullOrWhiteSpace(InputText));
            ClearCommand = new RelayCommand(ClearChat);
        }

        public async Task SendAsync()
        {
            if (string.IsNullOrWhiteSpace(InputText) || IsProcessing) return;

            var userMsg = new ChatMessage { Role = ChatRole.User, Content = InputText };
            // The user message is added before the history is built, so it is the last entry of
            // the request. If the request fails, it stays in the transcript without a reply.
            Messages.Add(userMsg);

            // Input is cleared before the await, so the box is free for the next message while the
            // model answers.
            InputText = "";
            IsProcessing = true;
            StatusMessage = Properties.Resources.AI工作中;

            try
            {
                var messageList = new List<Dictionary<string, string>>();
                foreach (var msg in Messages)
                {
                    messageList.Add(msg.ToApiFormat());
                }

                string result;
                // This is an exact, case-sensitive match. Any other Mode value, including null,
                // falls through to the ChatGPT branch.
                if (_aiConfig.Mode == "Ollama")
                {
                    result = await OllamaFunctions.OllamaChatAsync(messageList, null);
                }
                else
                {
                    // A new client is built on every send from the current endpoint, key and
                    // model.
                    var client = new OpenAIFunctions.ChatGPTClient(_aiConfig.ChatGPTEndPoint, _aiConfig.ChatGPTKey, _aiConfig.ChatGPTModel);
                    result = await client.ChatGPTChatAsync(messageList, null);
                }

                Messages.Add(new ChatMessage { Role = ChatRole.Assistant, Content = result });
                // Raised only on success, after the assistant message is already in Messages.
                ResponseReceived?.Invoke(result);
                StatusMessage = Properties.Resources.AI空闲中;
            }
            catch (Exception ex)
            {
                StatusMessage = Properties.Resources.遇到错误 + ex.Message;
            }
            finally
            {
                // Reset in finally, so the busy flag clears whether the call succeeded or threw.
                IsProcessing = false;
            }
        }

        private void ClearChat()
        {
            Messages.Clear();
            StatusMessage = "";
        }

        public event Action<string> ResponseReceived;
    }
}
