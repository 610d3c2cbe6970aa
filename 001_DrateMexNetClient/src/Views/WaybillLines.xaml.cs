/*
 * Validation rule for a binding group that lowers a WaybillLine's confirmed quantity to its
 * quantity and never reports a value as invalid.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Caliburn.Micro;
using Common.Tools;
using Microsoft.Win32;
using Newtonsoft.Json;
using ReactiveUI;

namespace DrateMex.Net.Client.Views;

public class ConfirmedQuantityValidationRule : ValidationRule
{
    public ConfirmedQuantityValidationRule()
    {
        ValidatesOnTargetUpdated = false;
        // Runs after the edited value is written to the source, so the model already holds the new
        // ConfirmedQuantity when Validate checks it.
        ValidationStep = ValidationStep.UpdatedValue;
    }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // Only the group's first item is checked; any other value or item type passes unchanged.
        var model = (value as BindingGroup)?.Items[0] as WaybillLine;
        if (model == null)
            return ValidationResult.ValidResult;

        // Example: Quantity 5 with ConfirmedQuantity 8 sets ConfirmedQuantity to 5.
        if (model.ConfirmedQuantity > model.Quantity)
            model.ConfirmedQuantity = (uint)model.Quantity;

        return ValidationResult.ValidResult;
    }
}
