using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory {

    public partial class EditCatalogListItem : UserControl {

        public EditCatalogListItem() {
            InitializeComponent();
        }
    }
}

namespace DrateMex.Net.Client.Views.Inventory {

    public partial class EditCompany : UserControl {

        public EditCompany() {
            InitializeComponent();
        }
    }
}

namespace DrateMex.Net.Client.Views.Inventory {

    public partial class EditDiscountType : UserControl {

        public DrateMex.Net.Client.ViewModels.Inventory.EditDiscountType Model {
            get {
                return DataContext as DrateMex.Net.Client.ViewModels.Inventory.EditDiscountType;
            }
        }

        public EditDiscountType() {
            InitializeComponent();
            StyleHelper.ApplyStyles(typeof(DiscountRange), Ranges, Application.Current.Resources, null, null);

            Loaded += (sender, args) => {
                Doc_Name.Focus();
                Doc_Name.SelectAll();
                var model = Model;
                if (model == null)
                    return;
                if (!model.Login.HasWritePermission(PermissionItem.ReferenceBook))
                    ToReadonly();
            };

            KeyDown += (sender, args) => {
                if (args.Key == Key.Enter && Doc_DiscountValue.IsFocused) {
                    Util.LogResult(Model.Save());
                    return;
                }
                if (args.Key == Key.Enter && Doc_Name.IsFocused) {
                    Doc_IsActive.Focus();
                    return;
                }
                if (args.Key == Key.Enter && Doc_IsActive.IsFocused) {
                    Doc_Rounding.Focus();
                    return;
                }
                if (args.Key == Key.Enter && Doc_Rounding.IsFocused) {
                    Doc_DiscountValue.Focus();
                    Doc_DiscountValue.SelectAll();
                    return;
                }
                if (args.Key == Key.Escape) {
                    args.Handled = true;
                    Model.TryClose();
                }
            };
        }

        private void DiscountAlgorithmId_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (Doc_DiscountAlgorithmId.SelectedIndex == 5)
                Model.Manager.Warning("Данный тип скидки доступен для создания только в Личном кабинете аптеки в разделе \"Справочники - Виды скидок\"");
        }

        private void ToReadonly() {
            Extensions.Each(WpfHelper.Descendants<TextBox>(this), x => x.IsReadOnly = true);
            Extensions.Each(WpfHelper.Descendants<CheckBox>(this), x => x.IsEnabled = false);
            Extensions.Each(WpfHelper.Descendants<ComboBox>(this), x => x.IsEnabled = false);
        }
    }
}

namespace DrateMex.Net.Client.Views.Inventory {

    public partial class EditDisplacementDoc : UserControl {

        public DrateMex.Net.Client.ViewModels.Inventory.EditDisplacementDoc Model {
            get {
                return DataContext as DrateMex.Net.Client.ViewModels.Inventory.EditDisplacementDoc;
            }
        }

        public EditDisplacementDoc() {
            InitializeComponent();

            Loaded += (sender, args) => {
                Lines.Focus();
                var model = Model;
                if (model == null)
                    return;
                if (!model.Login.HasWritePermission(PermissionItem.DisplacementDoc))
                    Extensions.Each(WpfHelper.Descendants<TextBox>(this), x => x.IsReadOnly = true);
            };

            Keyboard.AddPreviewKeyDownHandler(this, (sender, args) => {
                if (args.Key == Key.Insert) {
                    Util.LogResult(Model.Add());
                    args.Handled = true;
                    return;
                }
                if (args.Key == Key.Delete) {
                    Util.LogResult(Model.Delete());
                    args.Handled = true;
                }
            });
        }
    }
}
