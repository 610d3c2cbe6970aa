/*
 * Code-behind that focuses the Barcode box once the control loads and calls Scan on the view model
 * whenever Enter is pressed there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.ViewModels;

namespace DrateMex.Net.Client.Views;

public partial class Trace : UserControl
{
    public Trace()
    {
        InitializeComponent();
        Loaded += (sender, args) => Barcode.Focus();
        Barcode.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter)
                Model.Scan();
        };
    }

    /// <summary>
    /// Throws if DataContext holds some other type.
    /// </summary>
    public ViewModels.Trace Model => (ViewModels.Trace)DataContext;
}
