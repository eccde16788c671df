// Stands for MaterialDesignThemes.Wpf (a plain stand-in): PackIcon, drawn as one symbol per kind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Holds only six kinds, while the library's enum has thousands.
    /// </summary>
    public enum PackIconKind
    {
        Stop,
        Close,
        Send,
        CellPhoneSettings,
        CheckCircleOutline,
        HelpCircleOutline
    }

    public class PackIcon : Control
    {
        private static readonly Dictionary<PackIconKind, string> Symbols = new Dictionary<PackIconKind, string>
        {
            { PackIconKind.Stop, "\u25A0" },
            { PackIconKind.Close, "\u2715" },
            { PackIconKind.Send, "\u27A4" },
            { PackIconKind.CellPhoneSettings, "\u2699" },
            { PackIconKind.CheckCircleOutline, "\u2714" },
            { PackIconKind.HelpCircleOutline, "?" },
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.Stop, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>
        /// 16 x 16 unless Width and Height say otherwise.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) => new Size(16, 16);

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ForegroundProperty)
                InvalidateVisual();
        }

        /// <summary>
        /// MaterialDesignThemes draws each kind from vector path data. This stub draws a Segoe UI
        /// Symbol character at 0.8 of the smaller side, centred, and draws nothing when either side
        /// is zero.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            double size = Math.Min(ActualWidth, ActualHeight);
            if (size <= 0)
                return;
            var text = new FormattedText(Symbols[Kind], CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Symbol"), size * 0.8, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }
    }
}
