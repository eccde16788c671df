// Stands for MaterialDesignThemes.Wpf (a plain stand-in): DialogHost, which shows a dialog in a small window.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        /// <summary>
        /// Closes the dialog it is executed in; its parameter becomes the result of Show.
        /// </summary>
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand(nameof(CloseDialogCommand), typeof(DialogHost));

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private static readonly HashSet<DialogHost> LoadedHosts = new HashSet<DialogHost>();

        public DialogHost()
        {
            Loaded += (s, e) => LoadedHosts.Add(this);
            Unloaded += (s, e) => LoadedHosts.Remove(this);
        }

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        /// <summary>
        /// Shows the content in a window owned by the window of the loaded host with that
        /// identifier (no owner if there is none). The task completes when the window closes.
        /// </summary>
        public static Task<object> Show(object content, object dialogIdentifier)
        {
            var host = LoadedHosts.FirstOrDefault(h => Equals(h.Identifier, dialogIdentifier));
            var owner = host == null ? null : Window.GetWindow(host);
            var dialog = new Window
            {
                Content = content,
                Owner = owner,
                Title = owner?.Title ?? "",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                ShowInTaskbar = false,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
            };
            var result = new TaskCompletionSource<object>();
            object parameter = null;
            dialog.CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) =>
            {
                parameter = e.Parameter;
                dialog.Close();
            }));
            dialog.Closed += (s, e) => result.TrySetResult(parameter);
            dialog.Show();
            // Buttons built before the window existed found no binding for CloseDialogCommand yet.
            CommandManager.InvalidateRequerySuggested();
            return result.Task;
        }
    }
}
