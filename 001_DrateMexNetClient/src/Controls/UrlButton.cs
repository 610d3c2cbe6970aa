/*
 * Shows a button that opens its bound Url when clicked, but only for http and https addresses; any
 * other value is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using Common.Tools.Helpers;

namespace DrateMex.Net.Client.Controls
{
    public class UrlButton : Button
    {
        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register("Url", typeof(string), typeof(UrlButton),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnUrlChanged));

        public string Url
        {
            get { return (string)GetValue(UrlProperty); }
            set
            {
                // The equality check lets OnUrlChanged write the value back without setting the
                // property again.
                if (value != Url)
                    SetValue(UrlProperty, value);
            }
        }

        static void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UrlButton urlEdit)
            {
                // Writes the value it already holds, which the setter's equality check turns into
                // a no-op.
                urlEdit.Url = (string) e.NewValue;
            }
        }

        public UrlButton()
        {
            ToolTip = "Помощь";
        }

        protected override void OnClick()
        {
            if (Url == null)
                return;
            // The scheme check is case-sensitive, so a null, empty or differently cased address
            // does nothing.
            if (Url.StartsWith("https://") || Url.StartsWith("http://"))
            {
                ProcessHelper.Open(Url);
            }
        }
    }
}
