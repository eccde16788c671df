// Stands for MaterialDesignThemes.Wpf (a plain stand-in): BundledTheme, the dictionary of theme brushes.
using System.Windows;
using MaterialDesignColors;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Holds the brushes of its base theme and primary colour; setting either refills them.
    /// </summary>
    public class BundledTheme : ResourceDictionary
    {
        private BaseTheme? _baseTheme;
        private PrimaryColor? _primaryColor;

        public BaseTheme? BaseTheme
        {
            get => _baseTheme;
            set { _baseTheme = value; Fill(); }
        }

        public PrimaryColor? PrimaryColor
        {
            get => _primaryColor;
            set { _primaryColor = value; Fill(); }
        }

        public SecondaryColor? SecondaryColor { get; set; }

        private void Fill()
        {
            var theme = new Theme();
            if (_baseTheme.HasValue)
                theme.SetColors(_baseTheme.Value);
            if (_primaryColor.HasValue)
                theme.SetColors(_primaryColor.Value);
            this.SetTheme(theme);
        }
    }
}
