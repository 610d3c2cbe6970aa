/*
 * Starts editing a data grid checkbox cell on one left click, if the cell already has focus and is
 * selected. Register adds a mouse handler for every DataGridCell and caches the non-public
 * DataGridOwner property, which the handler reads to find the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DrateMex.Net.Client.Controls
{
    public class SaneCheckboxEditor
    {
        static System.Reflection.PropertyInfo DataGridOwner;

        public static void Register()
        {
            var type = typeof(DataGridCell);
            // Runs DataGridCell's static constructor first, so the cell's own class handlers are
            // registered before this one.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            EventManager.RegisterClassHandler(type, UIElement.MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(MouseDown), true);
            DataGridOwner = type.GetProperty("DataGridOwner",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
        }

        private static void MouseDown(object sender, MouseButtonEventArgs e)
        {
            var cell = (DataGridCell)sender;
            var wasFocused = cell.IsKeyboardFocusWithin;
            var hasCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var checkboxColumn = cell.Column is DataGridCheckBoxColumn;
            // Goes on only for an already-handled click on a focused, selected, writable checkbox
            // cell that is not yet editing, with Ctrl not held.
            if (!(checkboxColumn && e.Handled) ||
                !wasFocused ||
                hasCtrl ||
                cell.IsEditing ||
                cell.IsReadOnly ||
                !cell.IsSelected)
                return;

            var grid = (DataGrid)DataGridOwner.GetValue(cell, null);
            grid?.BeginEdit(e);
        }
    }
}
