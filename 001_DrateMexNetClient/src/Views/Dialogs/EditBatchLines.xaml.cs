/*
 * Code-behind for the batch-line editing dialog: after loading the markup, it makes the Items
 * control editable and styles Items and Legend from the application resources, based on the
 * BatchLine type.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Controls.Behaviors;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using Gma.DataStructures.StringSearch;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class EditBatchLines
    {
        public EditBatchLines()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because Items and Legend are only set once the
            // markup is loaded.
            ApplyStyles();
        }

        public void ApplyStyles()
        {
            var behavior = new Editable();
            behavior.Attach(Items);
            StyleHelper.ApplyStyles(typeof(BatchLine), Items, Application.Current.Resources, Legend);
        }
    }
}
