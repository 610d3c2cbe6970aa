/*
 * A modal message window that binds to itself. Show creates it, sets a fixed title and the Message
 * text, and blocks in ShowDialog until Button_Click closes it. Message raises PropertyChanged, so
 * the bound text updates even when it is set after construction.
 */
using System.ComponentModel;
using System.Windows;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class MessageboxCustom : Window, INotifyPropertyChanged
    {
        private string message;
        public string Message {
            get { return message; }
            set {
                message = value;
                RaisePropertyChanged("Message");
            }
        }


        public MessageboxCustom()
        {
            InitializeComponent();
            // Pointing DataContext at the window itself is what lets the XAML bindings read
            // Message.
            this.DataContext = this;
        }

        public static void Show(string dir)
        {
            var mb = new MessageboxCustom();
            mb.Title = "МедСклад: Внимание!";
            mb.Message = dir;
            mb.ShowDialog();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null) {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(property));
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
