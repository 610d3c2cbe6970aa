/*
 * Code-behind for a view that builds its XAML components and then passes the WaybillLine type, the
 * Lines element and the application resources to StyleHelper.ApplyStyles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.ViewModels;
using Caliburn.Micro;
using Common.Tools;

namespace DrateMex.Net.Client.Views;

public partial class SgtinSearchView
{
    public SgtinSearchView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, because Lines is only assigned once the XAML has
        // loaded.
        ApplyStyles();
    }

    public void ApplyStyles()
    {
        StyleHelper.ApplyStyles(typeof(WaybillLine), Lines, App.Current.Resources);
    }
}
