using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    /// <summary>
    /// Окно ввода "Добавление карты (подарочного сертификата)"
    /// </summary>
    public partial class GiftCardType
    {
        public GiftCardType()
        {
            InitializeComponent();
            // Focus goes to the denomination combo on Loaded, when it can first accept focus.
            Loaded += (sender, args) => {
                Cards_Value.Focus();
               };
        }
    }
}
