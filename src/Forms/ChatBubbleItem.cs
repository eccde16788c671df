/*
 * Holds one chat message's text and whether the user or the assistant sent it, raising change
 * notifications so that bound views refresh when either value changes.
 */
using DiffPlex.DiffBuilder.Model;
using DiffPlex.DiffBuilder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Runtime.Remoting.Messaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WordOllama.Properties;
using static System.Net.Mime.MediaTypeNames;


namespace WordOllama.Forms
{
    public class ChatBubbleItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _content;
        private bool _isUser;

       

        public string Content
        {
            get => _content;
            set
            {
                _content = value;
                OnPropertyChanged(nameof(Content));
            }
        }

        public bool IsUser
        {
            get => _isUser;
            set
            {
                _isUser = value;
                OnPropertyChanged(nameof(IsUser));
                // IsAssistant has no field and is computed from IsUser, so its change must be
                // announced here too, or bindings to it would keep the old value.
                OnPropertyChanged(nameof(IsAssistant));
            }
        }

        public bool IsAssistant => !IsUser;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The null-conditional call skips raising when nothing has subscribed.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

   
}
