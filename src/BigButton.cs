/*
 * Defines a WPF button that carries an image, a title and a subtitle as dependency properties, so
 * a control template or XAML bindings can show them. The static constructor registers the three
 * properties, with defaults of null and empty strings, and points the default style lookup at this
 * type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ConnectBA
{
    public class BigButton : Button
    {
        public static readonly DependencyProperty ImageSourceProperty;
        public static readonly DependencyProperty TitleProperty;
        public static readonly DependencyProperty SubTitleProperty;

        static BigButton()
        {
            ImageSourceProperty = DependencyProperty.Register(
                "ImageSource", typeof(ImageSource),
                typeof(BigButton),
                new PropertyMetadata(null));

            TitleProperty = DependencyProperty.Register(
                "Title", typeof(string),
                typeof(BigButton),
                new PropertyMetadata(string.Empty));

            SubTitleProperty = DependencyProperty.Register(
                "SubTitle", typeof(string),
                typeof(BigButton),
                new PropertyMetadata(string.Empty));

            // Without this override the button keeps the plain Button style. With it, WPF looks
            // for a style keyed by the BigButton type, and that style's template must show these
            // properties.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BigButton), new FrameworkPropertyMetadata(typeof(BigButton)));
        }

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string SubTitle
        {
            get { return (string)GetValue(SubTitleProperty); }
            set { SetValue(SubTitleProperty, value); }
        }
    }
}
