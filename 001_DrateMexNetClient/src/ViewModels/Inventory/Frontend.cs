/*
 * Handles one scanned barcode in the check editor, deciding whether it is a marking code, a stock
 * item, a bonus or discount card, or a product not on stock. A marking code is resolved to its
 * stock through CheckSgtin, then attached to an existing check line or added as a new line. Other
 * barcodes go through a chain of lookups (Keyboard.Find, NSSelector.Find, Keyboard.Match), where
 * each later lookup runs only if the earlier ones found nothing. A found or created line then
 * records a marking code, confirms one more unit, or raises its quantity. Codes that match nothing
 * are tried as a bonus card, then as a discount card, and finally offered for free sale at a
 * user-entered price.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.ViewModels.Orders;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Player;
using Common.Tools;
using DynamicData;
using DynamicData.Binding;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Util;
using ReactiveUI;
using Action = System.Action;
using DbConnection = System.Data.Common.DbConnection;
using MessageBox = System.Windows.MessageBox;
using Observable = System.Reactive.Linq.Observable;
using Ookii.Dialogs.Wpf;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using DrateMex.Net.Client.ViewModels.Inventory.Kkt;
using DrateMex.Net.Client.ViewModels.Parts;
using ListSortDirection = System.ComponentModel.ListSortDirection;
#nullable enable

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public partial class Frontend : SlimScreenWithAddress, IEditor, IBarcodeRawAware, IPrintable
	{
		/// <summary>
		/// barcode drives every lookup, while rawBarcode is only passed along with it to the calls
		/// that store or add marking codes.
		/// </summary>
		private async Task handleBarcode(string barcode, string rawBarcode)
		{
			AssertIsReadOnly();
			Stock? stock = null;
			CheckLine? productLine = null;
			Warning.ClearInfoMessage();
			BarcodeProducts? barcodeProduct = null;
			TryStartRecordVideo();
			// A barcode matching the marking pattern takes its own branch, which always returns
			// before the ordinary barcode search.
			var isSgtinMad = SgtinAction.IsMatchSgtinWater(barcode);
			if (isSgtinMad) {
				EnsureAddProduct(true);
				stock = await CheckSgtin(barcode);
				if (stock == null)
					return;
				// Expired stock needs an explicit Yes; a stock whose Exp equals today's date
				// already triggers the question.
				if (stock.Exp <= DateTime.Today.Date
					&& Manager.Question("Вы действительно хотите продать товар с Истекшим сроком годности ?",
						MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
					return;
				}

				productLine = Lines.FirstOrDefault(x => x.Stock?.Id == stock?.Id);
				// When no line exists both sides are null and therefore equal, so
				// CheckMaxCountSgtinInCheck(1) is consulted for a new stock as well as for a fully
				// confirmed line.
				if (productLine?.Quantity == productLine?.ConfirmedQuantity
					&& CheckMaxCountSgtinInCheck(1)) {
					return;
				}

				// No line holds this exact stock, but a line for the same product and producer may
				// hold a different stock; in that case the user chooses between rescanning and
				// selling from the scanned pack's own stock.
				if (productLine == null) {
					var checkLineWith = Lines.FirstOrDefault(x => x.Stock?.Id != stock?.Id && x.ProductGuidId == stock?.ProductGuidId
						&& x.ProducerId == stock?.ProducerId);
					if (checkLineWith != null) {
						var currentRetailCost = $"с розничной ценой = {stock.RetailCost.Value:N2}";
						// The message names the price only when it differs from the existing
						// line's price.
						if (stock.RetailCost == checkLineWith.RetailCost) {
							currentRetailCost = "с такой же розничной ценой";
						}
						var message = $"Для считанного КИЗ нет записей в Пречеке" +
							$", этот КИЗ принадлежит другому стоку(остатку). " +
							$"Необходимо либо заменить упаковку " +
							$"и отсканировать КИЗ с новой упаковки, " +
							$"либо для продажи именно этой упаковки будет выбран " +
							$"к продаже соответствующий ему сток (остаток) с розничной ценой = " +
							$"{currentRetailCost} руб";

						using (var taskDialog = new TaskDialog()) {
							var skipPackaging = new TaskDialogButton("Заменить упаковку и отсканировать другой КИЗ");
							var writeOfProduct = new TaskDialogButton("Списать товар для другого остатка");

							taskDialog.WindowTitle = "ТоргАптека: Внимание";
							taskDialog.MainInstruction = message;
							taskDialog.MainIcon = TaskDialogIcon.Warning;
							taskDialog.Buttons.Add(skipPackaging);
							taskDialog.Buttons.Add(writeOfProduct);

							// Only the replace button abandons the scan; any other dialog result
							// falls through to adding the stock.
							if (Manager.ShowDialog(taskDialog) == skipPackaging) {
								return; 
							}
						}
					}
					// Adds one unit of the scanned stock as a new line, passing both scanned
					// codes.
					await AddStock(stock, 1, false, null, barcode, rawBarcode);
				}
				else {
					// The existing line receives the code inside its own session, committed
					// immediately.
					await using var session =  await OpenSessionAsync();
					await productLine.AddSgtin(session, barcode, rawBarcode);
					await session.Commit();
				}

				// Runs a hard marking check once every KatMark 2 line has as many codes as units,
				// e.g. lines of 3 units with 3 codes and 2 units with 2 codes sum to zero.
				if (NeedOpenMarking
					&& Check.Value.Lines.Where(x => x.Stock?.KatMark == 2)
						.Sum(x => x.Quantity - x.Sgtins.Count()) == 0m) {
					await CheckMarking(MarkingCheckMode.Hard);
				}

				return;
			}

			// Prefers a line with this barcode that still has unconfirmed room, taking the one
			// with the largest stock-minus-quantity gap: stock 10 with quantity 4 (gap 6) wins
			// over stock 5 with quantity 3 (gap 2).
			if (productLine == null) {
				productLine = Lines.Where(x => x.Barcode == barcode)
					.Where(x => x.ConfirmedQuantity < (x.Stock?.Quantity ?? x.Quantity))
					.OrderByDescending(x => x.Stock?.Quantity - x.Quantity).FirstOrDefault();
			}
			if (productLine == null) {
				Check.Value?.EnsureEditable();
				// The lookups use this address and a Check built from the current Up, MaxMarkup
				// and MaxCost settings.
				var stocks = await Query(s => {
					var productIds = Keyboard.Find(s, barcode, Address,
						new Check(Settings.Value.Up, Markup.MaxMarkup,
							Settings.Value.MaxCost));
					return productIds.Select(x => x.Stock).ToArray();
				});
				// match marks a result found only by a fallback lookup, which makes the user
				// confirm the offered product before it is added.
				var match = false;
				if (!stocks.Any()) {
					// Second lookup, run only when the first returns nothing.
					stocks = await Session(s => {
						var productIds = NSSelector.Find(s, barcode, Address,
							new Check(Settings.Value.Up, Markup.MaxMarkup,
								Settings.Value.MaxCost));
						return productIds.Select(x => x.Stock).ToArray();
					});
					match = stocks.Any();
				}
				if (!stocks.Any()) {
					// Last resort: Keyboard.Match finds the product for the barcode, and stocks
					// for that product are then searched with LoadPriceWithLeaders passed through.
					barcodeProduct = await Query(s => Keyboard.Match(s, barcode));
					if (barcodeProduct != null) {
						match = true;
						stocks = await Query(s => Keyboard.Find(s, barcodeProduct, Address, new Check(Settings.Value.Up,
							Markup.MaxMarkup, Settings.Value.MaxCost),
							Settings.Value.LoadPriceWithLeaders));
					}
				}

				if (stocks.Any() || barcodeProduct != null)
				{
					EnsureAddProduct(true);
				}

				// A single stock is taken directly, after confirmation when it came from a
				// fallback lookup.
				if (stocks.Length == 1) {
					if (match && Manager.Question(
						$"По данному штрих-коду ничего на остатках НЕ найдено, но на остатке есть: " +
						$"\"{stocks[0].Product}\" другого производителя: \"{stocks[0].Producer}\". " +
						"Добавить в чек?", MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
						return;
					}
					stock = stocks[0];
				}
				else if (stocks.Length > 1) {
					if (match && Manager.Question("По данному штрих-коду ничего не найдено, но Вы можете посмотреть " +
						"предложения других производителей, которые есть на остатке", MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
						return;
					}
					// проверяем, если в пречеке больше 1 строки, то выводим ворнинг
					if (Lines.Count(x => x.Barcode == barcode) > 1
					// все блоки оказываются идентичны по сканированному количеству
					// то выбрасывааем ворнинг
					&& Lines.Where(x => x.Barcode == barcode)
						.All(x => x.DisplayedQuantity == x.ConfirmedQuantity.ToString() )) {
						Warning.Warning("В чек добавлено максимальное количество  " +
							$"\"{Lines.Where(x => x.Barcode == barcode).Select(x => x.Product).First()}\" , " +
							"доступное на остатках по выбранной партии.");
						return;
					}
					// With several stocks the user picks one in a SelectStock dialog at 0.9 width;
					// whatever item is current when it closes becomes the stock.
					var selectModel = new SelectStock(stocks);
					await ExecuteAsync(new DialogResult(selectModel, false, true) {
						WidthFactor = 0.9
					});
					stock = selectModel.CurrentItem.Value;
				}
			}

			// stock is null when an existing line was matched, so the lifted comparison is false
			// and no question is asked.
			if (stock?.Exp <= DateTime.Today.Date
				&& Manager.Question("Вы действительно хотите продать товар с Истекшим сроком годности ?",
					MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
				return;
			}
			// Reuses a line that already holds the chosen stock before creating a new one.
			if (productLine == null && stock != null) {
				var newLine = Lines.FirstOrDefault(x => x.Stock?.Id == stock.Id);
				if (newLine == null) {
					newLine = await AddStock(stock, 1, true, barcodeProduct, null);
				}
				productLine = newLine;
			}

			if (productLine != null) {
				if (productLine.IsMarking) {
					var success = false;
					(barcode, rawBarcode, success) = await ScanSgtin(productLine.Stock);

					// On success the current line gets one more unit if any were already
					// confirmed, is flagged NoSgtinKatMark2 and fully confirmed; e.g. 2 units with
					// 1 confirmed become 3 units with 3 confirmed.
					if (success) {
						if (CurrentLine.Value.ConfirmedQuantity > 0)
							CurrentLine.Value.Quantity++;
						CurrentLine.Value.NoSgtinKatMark2 = true;
						CurrentLine.Value.ConfirmedQuantity = (uint)CurrentLine.Value.Quantity;
						return;
					}

					// Otherwise the codes returned by ScanSgtin are stored on the line and
					// committed.
					await using var session = await OpenSessionAsync();
					await productLine.AddSgtin(session, barcode, rawBarcode);
					await session.Commit();
					return;
				}

				// A KatMark 2 line with no codes is not confirmed by a plain barcode scan.
				if (productLine.Stock?.KatMark == 2
					&& !isSgtinMad
					&& !productLine.Sgtins.Any()
				) {
					return;
				}

				// If nothing is left to confirm, a return check stops with a warning, while a sale
				// check gets one more unit that is confirmed only if TryUpdateQuantity accepts it.
				if (productLine.TryConfirm()) {
					return;
				}

				if (Check.Value?.CheckType == CheckType.CheckReturn) {
					Manager.Warning("Подтверждены все позиции");
					return;
				}

				if (TryUpdateQuantity(productLine, productLine.Quantity + 1))
					productLine.TryConfirm();
				return;
			}

			// Card lookups run only when no product matched the barcode; a bonus card is tried
			// before a discount card.
			if (barcodeProduct == null) {
				var bonusCard = await Query(s =>
					BonusCard.Find(s, barcode));
				if (bonusCard != null) {
					ApplyBonusCard(bonusCard);
					return;
				}
			}

			if (barcodeProduct == null) {
				var discountCard = await Query(s => DiscountCardHelper.CheckDiscountCard(s, barcode));
				if (discountCard != null && Check.Value != null) {
					DiscountCardToForm(discountCard);
					// Line discount analysis runs only when ApplyDiscountCard reports that the
					// card was applied.
					if (Check.Value.ApplyDiscountCard(discountCard))
						CheckLinesDiscountAnalysis();
					return;
				}
			}

			// With free sale disabled, an unmatched code ends with a warning even if a product was
			// matched.
			if (!Settings.Value.FreeSale) {
				Manager.Warning("Отсканированный код не найден.\r\n" +
					"Если это товар, то Свободная продажа запрещена,\r\n" +
					"Если это дисконтная/бонусная карта,\r\n" +
					"то по отсканированному штрих-коду\r\n" +
					"не найдено ни одной карты.");
				return;
			}
			if (barcodeProduct == null) {
				Manager.Warning("Отсканированный код не найден.\r\n" +
					"Если это товар, то используйте режим / функцию \"Свободная продажа\",\r\n" +
					"Если это дисконтная/бонусная карта,\r\n" +
					"то по отсканированному штрих-коду\r\n" +
					"не найдено ни одной карты.");
				return;
			}

			// Answering Yes cancels the sale; No continues to price entry.
			if (Manager.Question(
				$"Товар {barcodeProduct.Product.Name}, {barcodeProduct.Producer?.Name} НЕ найден на остатках." +
				$"Возможно он еще не оприходован или же это излишки.\r\n" +
				$"Мы не знаем, по какой цене этот товар может быть продан.\r\n" +
				$"Если Вы примете решение продать этот товар, то Вам нужно будет далее указать цену продажи.\r\n" +
				$"Кроме того, этот товар НЕ будет списан со склада, даже если позже он будет оприходован.\r\n" +
				"Отменить ПРОДАЖУ товара, которого нет на остатках ???", MessageBoxButton.YesNo)
				== MessageBoxResult.Yes) {
				return;
			}
			// productLine is always null on this path, so CheckMaxCountSgtinInCheck(1) alone
			// decides whether to stop.
			if (productLine?.ConfirmedQuantity == productLine?.Quantity
				&& CheckMaxCountSgtinInCheck(1)) {
				return;
			}
			// The user enters quantity and retail price, and the product is added with exactly
			// those values.
			var retailCostQuantity = new InputQuantityRetailCost(barcodeProduct.Product);
			await ExecuteAsync(new DialogResult(retailCostQuantity));
			await AddBarcodeProduct(barcodeProduct, retailCostQuantity.Quantity.Value.Value,
				retailCostQuantity.RetailCost.Value.Value);
		}
	}
}
