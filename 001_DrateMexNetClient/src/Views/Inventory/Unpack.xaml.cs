/*
 * Drives the unpack dialog: the view model's package data decides which inputs show, and Enter and
 * Escape move focus between Quantity and Multiplicity or confirm and close.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class Unpack
    {
        public Unpack()
        {
            InitializeComponent();

            DataContextChanged += (sender, args) => {
                Model.Packages.Subscribe(x => {
                    // A null or empty package array falls to the else branch and shows the plain
                    // Multiplicity and Quantity inputs; any packages swap in Packages and
                    // Quantities instead.
                    if (x?.Length > 0) {
                        Multiplicity.Visibility = Visibility.Hidden;
                        Packages.Visibility = Visibility.Visible;

                        Quantity.Visibility = Visibility.Hidden;
                        Quantities.Visibility = Visibility.Visible;
                    } else {
                        Multiplicity.Visibility = Visibility.Visible;
                        Packages.Visibility = Visibility.Hidden;

                        Quantity.Visibility = Visibility.Visible;
                        Quantities.Visibility = Visibility.Hidden;
                    }
                });
            };

            // Focus starts on Quantity with its text selected, so typing replaces the value.
            Loaded += (sender, args) => {
                Quantity.Focus();
                Quantity.SelectAll();
            };

            // Enter moves from Quantity to Multiplicity and then to OK; Escape moves back from
            // Multiplicity to Quantity, and from Quantity closes the dialog.
            KeyDown += (sender, args) => {
                if (args.Key == Key.Enter && Multiplicity.IsFocused) {
                    Model.OK();
                } else if (args.Key == Key.Enter && Quantity.IsFocused) {
                    Multiplicity.Focus();
                    Multiplicity.SelectAll();
                } else if (args.Key == Key.Escape && Multiplicity.IsFocused) {
                    Quantity.Focus();
                    Quantity.SelectAll();
                    // Only this Escape step is marked handled, which keeps it from going further
                    // once focus has moved back.
                    args.Handled = true;
                } else if (args.Key == Key.Escape && Quantity.IsFocused) {
                    Model.TryClose();
                }
            };
        }

        public ViewModels.Inventory.Unpack Model => DataContext as ViewModels.Inventory.Unpack;
    }
}
