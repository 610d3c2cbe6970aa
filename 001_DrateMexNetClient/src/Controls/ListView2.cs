using System;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Controls
{
    /// <summary>
    /// В режиме DataGrid иногда выбор в ListView сбрасывается при удалении строки
    /// этот класс пытается выбрать соседюю строку при ее удалении.
    /// </summary>
    public class ListView2 : ListView
    {
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (e.Action == NotifyCollectionChangedAction.Remove) {
                // Picks the row now at the removed index, or the last row; removing index 4 of 5
                // selects index 3.
                var selected = Math.Min(e.OldStartingIndex, Items.Count - 1);
                // An emptied list gives -1, so nothing is selected here.
                if (selected >= 0) {
                    SelectedItem = Items[selected];
                    if (IsFocused) {
                        ScrollIntoView(SelectedItem);
                        if (ItemContainerGenerator.ContainerFromItem(SelectedItem) is ListViewItem item) {
                            // что бы точно поставить фокус, нужен контейнер
                            item.Focus();
                        }
                    }
                }
            }
        }
    }
}
