using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace WordOllama.NewUI
{
    public class ChatItem : INotifyPropertyChanged
    {
        private string _message;
        private ImageSource _imageSource;

        public ChatMessageType MessageType { get; set; }

        // IsUser and IsAgent are computed from MessageType
        public bool IsUser => MessageType == ChatMessageType.User;
        /// <summary>
        /// IsAgent is true for every MessageType other than User, not only for an agent value.
        /// </summary>
        public bool IsAgent => !IsUser;

        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                // Raises the notification on every assignment, even when the new text equals the
                // old one.
                OnPropertyChanged(nameof(Message));
            }
        }

        public bool IsCollapsible { get; set; }
        public bool IsCollapsed { get; set; }

        public ImageSource ImageSource
        {
            get => _imageSource;
            set
            {
                _imageSource = value;
                OnPropertyChanged(nameof(ImageSource));
                // HasImage is derived from ImageSource and has no setter, so its change must be
                // announced here for bindings on it to refresh.
                OnPropertyChanged(nameof(HasImage));
            }
        }

        /// <summary>
        /// Kept separately from ImageSource; setting either one leaves the other unchanged.
        /// </summary>
        public string ImageBase64 { get; set; }

        public bool HasImage => ImageSource != null;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
