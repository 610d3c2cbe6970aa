/*
 * Code-behind for the mail list. It sends the grid's Delete command to the shared
 * Commands.DoInvokeViewModel and CanInvokeViewModel callbacks, which decide whether the command
 * runs and what it does.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels;

namespace DrateMex.Net.Client.Views
{
    public partial class Mails : UserControl
    {
        public Mails()
        {
            InitializeComponent();
            Items.CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete,
                Commands.DoInvokeViewModel, Commands.CanInvokeViewModel));
        }
    }
}
