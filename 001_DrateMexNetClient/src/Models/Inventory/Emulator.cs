/*
 * Simulates printing a check with delays and progress messages instead of device calls, inheriting
 * the no-op members of Nope. The static Instance carries a Fault that, when set, Check throws
 * first, and a running Number that becomes each check's KKM number. For marked lines it shows a
 * cancellable progress step per code, and cancelling it turns into an OutOfPaperException.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Hardware.Exceptions;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class Emulator : Nope
	{
		//тестовые объекты
		public static Emulator Instance = new Emulator();
		/// <summary>
		/// When set, every Check call throws it before the number is advanced.
		/// </summary>
		public Exception Fault;
		//актуальный номер чека
		public int Number;

		public override void Check(App app, Login login, Check check, Action<ProgressInfo> infoStep)
		{
			if (Fault != null)
				throw Fault;
			var cancellationTokenSource = new CancellationTokenSource();
			// Incremented before printing, so starting from 0 the first check gets "1".
			Number += 1;
			check.KKMCheckNumber = Number.ToString();

			//печатаем чек
			infoStep(new ProgressInfo("Начинаем печатать чек"));
			Task.Delay(1500).Wait();

			// KKMStatus is set inside the loop, so a check with no lines keeps its previous
			// status.
			foreach(var checkLine in check.Lines)
			{
				if (checkLine.IsMarking && !checkLine.NoSgtinKatMark2)
				{
					// For lines with multiplicity other than 1 only the first code is checked.
					var checkLineSgtins = checkLine.Multiplicity != 1 ? checkLine.Sgtins.Take(1) : checkLine.Sgtins;
					foreach (var checkLineSgtin in checkLineSgtins)
					{
						//ждем пока уйдет запрос в ОФД
						if (!cancellationTokenSource.IsCancellationRequested)
							infoStep(new ProgressInfo($"ФФД1.2: Проверка КИЗ '{checkLineSgtin.Sgtin}' в ОФД " +
								$"для\n'{checkLine.Product}'\n\n  Для отмены проверки и печати чека нажать кнопу 'Отмена'") {
								CanCancelled = true, CancellationTokenSource = cancellationTokenSource });
						if (!cancellationTokenSource.IsCancellationRequested)
						{
							try
							{
								// Cancelling through the token handed to the progress step makes
								// Wait throw, which is rethrown as OutOfPaperException with this
								// emulator.
								Task.Delay(5000, cancellationTokenSource.Token).Wait(); //ждем пока уйдет запрос в ОФД
							}
							catch(Exception ex)
							{
								throw new OutOfPaperException(ex, this);
							}
						}
					}
				}
				//печатаем позицию
				infoStep(new ProgressInfo($"Печатаем позицию '{checkLine.Product}'"));
				Task.Delay(500).Wait();
				//сохраняем результат
				check.KKMStatus = KKMStatus.Printed;
			}
		}
	}
}
