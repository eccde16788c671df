// Stands for MaterialDesignThemes.Wpf (a plain stand-in): HintAssist's attached Hint and HelperText.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null));

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static readonly DependencyProperty HelperTextProperty = DependencyProperty.RegisterAttached(
            "HelperText", typeof(string), typeof(HintAssist), new FrameworkPropertyMetadata(null));

        public static void SetHelperText(DependencyObject element, string value) => element.SetValue(HelperTextProperty, value);

        public static string GetHelperText(DependencyObject element) => (string)element.GetValue(HelperTextProperty);
    }
}
