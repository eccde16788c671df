/*
 * Maps a ChatMessageType to a Visibility or a brush, chosen by the converter parameter. The three
 * named parameter strings select visibility for system and plan messages. Any other parameter, or
 * none, yields a colour brush per message type, with grey for unlisted types and non-enum values.
 * Conversion runs one way only, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace WordOllama.NewUI
{
    public class MessageTypeToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string paramStr = parameter as string;

            // An unrecognised parameter string falls through to the brush mapping below.
            if (paramStr != null)
            {
                // A null value or one of another type counts as non-system, so "NonSystemVisible"
                // shows it.
                bool isSystem = value is ChatMessageType st && st == ChatMessageType.System;

                if (paramStr == "SystemVisible")
                    return isSystem ? Visibility.Visible : Visibility.Collapsed;
                if (paramStr == "NonSystemVisible")
                    return isSystem ? Visibility.Collapsed : Visibility.Visible;
                if (paramStr == "PlanVisible")
                    return value is ChatMessageType pt && pt == ChatMessageType.Plan ? Visibility.Visible : Visibility.Collapsed;
            }

            // The as-cast yields null for null or for values of any other type, so those get the
            // default grey.
            var type = value as ChatMessageType?;
            if (type != null)
            {
                switch (type.Value)
                {
                    case ChatMessageType.Thought:
                        return new SolidColorBrush(Color.FromRgb(158, 158, 158));
                    case ChatMessageType.Action:
                        return new SolidColorBrush(Color.FromRgb(33, 150, 243));
                    case ChatMessageType.Result:
                        return new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    case ChatMessageType.Question:
                        return new SolidColorBrush(Color.FromRgb(255, 152, 0));
                    case ChatMessageType.User:
                        return new SolidColorBrush(Color.FromRgb(63, 81, 181));
                    case ChatMessageType.Error:
                        return new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    case ChatMessageType.Plan:
                        // Plan uses the same blue as Action.
                        return new SolidColorBrush(Color.FromRgb(33, 150, 243));
                    case ChatMessageType.StepGroup:
                        return new SolidColorBrush(Color.FromRgb(0, 150, 136));
                }
            }

            // Also reached for members missing from the switch, such as System.
            return new SolidColorBrush(Color.FromRgb(158, 158, 158));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
