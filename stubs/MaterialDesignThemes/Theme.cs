// Stands for MaterialDesignThemes.Wpf (a plain stand-in): BaseTheme, Theme and the methods that read and write a theme.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MaterialDesignColors;

namespace MaterialDesignThemes.Wpf
{
    public enum BaseTheme
    {
        Light,
        Dark
    }

    /// <summary>
    /// The colours of a theme, by the key of the brush each one fills.
    /// </summary>
    public class Theme
    {
        internal static readonly string[] BaseKeys = { "MaterialDesignBody", "MaterialDesignPaper", "MaterialDesignCardBackground", "MaterialDesignDivider" };
        internal static readonly string[] PrimaryKeys = { "PrimaryHueLightBrush", "PrimaryHueMidBrush" };

        private static readonly Dictionary<BaseTheme, Color[]> BaseColors = new Dictionary<BaseTheme, Color[]>
        {
            { BaseTheme.Light, new[] { Color.FromArgb(0xDD, 0x00, 0x00, 0x00), Color.FromRgb(0xFA, 0xFA, 0xFA), Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromArgb(0x1F, 0x00, 0x00, 0x00) } },
            { BaseTheme.Dark, new[] { Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF), Color.FromRgb(0x30, 0x30, 0x30), Color.FromRgb(0x42, 0x42, 0x42), Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF) } },
        };

        private static readonly Dictionary<PrimaryColor, Color[]> PrimaryColors = new Dictionary<PrimaryColor, Color[]>
        {
            { PrimaryColor.Indigo, new[] { Color.FromRgb(0x9F, 0xA8, 0xDA), Color.FromRgb(0x3F, 0x51, 0xB5) } },
        };

        internal readonly Dictionary<string, Color> BrushColors = new Dictionary<string, Color>();

        internal void SetColors(BaseTheme baseTheme) => SetColors(BaseKeys, BaseColors[baseTheme]);

        internal void SetColors(PrimaryColor primaryColor) => SetColors(PrimaryKeys, PrimaryColors[primaryColor]);

        private void SetColors(string[] keys, Color[] colors)
        {
            for (int i = 0; i < keys.Length; i++)
                BrushColors[keys[i]] = colors[i];
        }
    }

    public static class ThemeExtensions
    {
        public static void SetBaseTheme(this Theme theme, BaseTheme baseTheme) => theme.SetColors(baseTheme);
    }

    public static class ResourceDictionaryExtensions
    {
        /// <summary>
        /// Reads the theme brushes the dictionary (or one it merges) holds; throws when one is missing.
        /// </summary>
        public static Theme GetTheme(this ResourceDictionary resources)
        {
            var theme = new Theme();
            foreach (string key in Theme.BaseKeys.Concat(Theme.PrimaryKeys))
            {
                if (!(resources[key] is SolidColorBrush brush))
                    throw new InvalidOperationException($"The resources hold no theme brush '{key}'.");
                theme.BrushColors[key] = brush.Color;
            }
            return theme;
        }

        /// <summary>
        /// Writes the theme's brushes into the dictionary, where DynamicResource users pick them up.
        /// </summary>
        public static void SetTheme(this ResourceDictionary resources, Theme theme)
        {
            foreach (var pair in theme.BrushColors)
                resources[pair.Key] = new SolidColorBrush(pair.Value);
        }
    }
}
