using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.ViewModels.Inventory.Kkt
{
	/// <summary>
	/// Service screen of the fiscal register: X and Z reports, cash deposit and withdrawal (recorded as cash
	/// operations), repeat of the last check, the driver's own settings dialog.
	/// </summary>
	public class KktService : SlimScreenWithAddress
	{
		public KktService()
		{
			DisplayName = "Обслуживание ККМ";
		}

		public IKKM Kkm => Devices.CreateKKM(Settings.Value, LocalSettings.Value, Config);

		public NotifyValue<decimal?> Amount { get; set; }
		public NotifyValue<string> Status { get; set; }

		public Task XReport() => Run("X-отчет напечатан", kkm => kkm.XReport(App, Login));

		public Task ZReport()
		{
			if (!Confirm("Закрыть смену и напечатать Z-отчет?"))
				return Task.CompletedTask;
			return Run("Смена закрыта", kkm => kkm.ZReport(App, Login));
		}

		public Task RepeatLastCheck() => Run("Копия последнего чека напечатана", kkm => kkm.RepeatLastCheck());

		/// <summary>
		/// Puts cash into the drawer: the register first, then the cash operation.
		/// </summary>
		public async Task DepositCash()
		{
			var amount = ValidAmount();
			if (amount == null)
				return;
			await Run($"Внесено {amount:N2}", kkm => kkm.DepositCash(App, Login, amount.Value));
			await Session(s => CashOperation.Deposit(s, Login, Address, amount.Value));
			Amount.Value = null;
		}

		/// <summary>
		/// Takes cash out of the drawer: the register first, then the cash operation.
		/// </summary>
		public async Task WithdrawalCash()
		{
			var amount = ValidAmount();
			if (amount == null)
				return;
			await Run($"Изъято {amount:N2}", kkm => kkm.WithdrawalCash(App, Login, amount.Value));
			await Session(s => CashOperation.Withdrawal(s, Login, Address, amount.Value));
			Amount.Value = null;
		}

		public void ShowProperties()
		{
			var window = GetView() is DependencyObject view ? Window.GetWindow(view) : null;
			Kkm.ShowProperties(window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle);
		}

		private decimal? ValidAmount()
		{
			if (Amount.Value == null || Amount.Value <= 0) {
				Status.Value = "Укажите сумму больше нуля";
				return null;
			}
			return Math.Round(Amount.Value.Value, 2);
		}

		private async Task Run(string done, Action<IKKM> action)
		{
			var kkm = Kkm;
			await Task.Run(() => action(kkm));
			Status.Value = done;
		}
	}
}
