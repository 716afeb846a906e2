/*
 * Button subclass adding a Source dependency property, so each button instance can carry an image
 * that styles or templates can bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Setup
{
    public class ImageButton : Button
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source),
            typeof(ImageSource),
            typeof(ImageButton));

        public ImageSource Source
        {
            get => GetValue(SourceProperty) as ImageSource;
            set => SetValue(SourceProperty, value);
        }
    }
}
