/*
 * Two write-off views: the document list styles its Items grid by WriteoffDoc, and the line search
 * view builds product search columns on its Lines grid.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using DrateMex.Net.Client.Helpers;
    using DrateMex.Net.Client.Models.Inventory;

    public partial class WriteoffDocs
    {
        public WriteoffDocs()
        {
            InitializeComponent();
            ApplyStyles();
        }

        /// <summary>
        /// Public, so the styling can be applied again after construction.
        /// </summary>
        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(
                typeof(WriteoffDoc),
                Items,
                System.Windows.Application.Current.Resources,
                Legend);
        }
    }

    public partial class WriteoffLineSearchView
    {
        public WriteoffLineSearchView()
        {
            InitializeComponent();
            DataGridHelper.BuildProductSearhColumns(Lines);
        }
    }
}
