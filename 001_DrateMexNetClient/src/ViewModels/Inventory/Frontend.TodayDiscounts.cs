/*
 * Builds the list of "product of the day" discount offers that can be sold at the configured sales
 * address, by combining discounts fetched over GraphQL with local database records. Each remote
 * discount is matched to a local DiscountType, whose autostart and autostop times are refreshed
 * from the server copy. Each discount line then becomes one offer per matching in-stock,
 * unreserved stock item. The local session is committed at the end, so the time changes are saved
 * together with the load.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection.Emit;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Caliburn.Micro;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.Views;
using Common.NHibernate;
using Devart.Data.MySql;
using Ionic.Zlib;
using NHibernate.Transform;
using NPOI.XWPF.UserModel;
using Common.Tools;
using Microsoft.Win32;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using log4net;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Color = System.Drawing.Color;
using DataGrid = System.Windows.Controls.DataGrid;
using Encoding = System.Text.Encoding;
using Font = System.Drawing.Font;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Row = NPOI.HSSF.UserModel.HSSFRow;
using Exception = System.Exception;
using DrateMex.Net.Client.ViewModels.Orders;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public partial class Frontend : SlimScreenWithAddress, IEditor, IBarcodeRawAware, IPrintable
	{
		/// <summary>
		/// The result is null, not an empty list, when there is no GraphQL client or no static
		/// address, so callers must handle both null and empty results.
		/// </summary>
		private async Task<List<DiscountProductOfTheDay>> LoadTodayDiscounts()
		{
			var result = new List<DiscountProductOfTheDay>();
			if (gqlClient == null)
				return default;
			var address = Settings.Value.StaticAddress;
			// A missing address stops the load because every stock lookup below is limited to this
			// address's Id.
			if (address == null) {
				Manager.Warning("Не выбран адрес продаж, продажа товаров по акции \"Товар Дня\" невозможна!");
				return default;
			}
			// Only ProductOfTheDay discounts are requested, with descriptions and stock data but
			// without producer data.
			var response = await gqlClient.GraphQLQuery<Models.Inventory.DiscountResponse.DiscountResponse>(new GraphQL.GraphQLRequest {
				Query = GQLClient.GetQuery("LoadDiscount"),
				Variables = new {
					types = DescriptionHelper.GetEnumMember(DiscountAlgorithmEnum.ProductOfTheDay),
					withDescription = true,
					withStocks = true,
					withProducer = false
				}}, CloseCancellation.Token);
			var today = SystemTime2.Today();
			// A discount is dropped entirely if any of its lines has Hide set to true; a discount
			// with null Lines passes this filter but is skipped later.
			var discounts = response.Discounts
				.Where(dis => dis.Lines == null || !dis.Lines.Any(d => d.Hide == true))
				.ToList();
			await using (var session = await OpenSessionAsync()) {
				foreach (var discount in discounts) {
					// Remote discounts are matched to local DiscountType rows by Id; a discount
					// with no local row is only logged.
					var discountType = await session.Query<DiscountType>().FirstOrDefault(x => x.Id == discount.Id);
					if (discountType == null) {
						log.Warn($"Не обнаружена в локальной базе скидка 'Товар дня' - '{discount.Id}'");
						continue;
					}

					// These assignments change the tracked local entity, and the Commit at the end
					// of the session writes them.
					discountType.AutostartTime = discount.AutostartTime;
					discountType.AutostopTime = discount.AutostopTime;
					// Если нет телодвижения для акции выбрасываем
					if (discount.Lines == null || !discount.Lines.Any()) {
						log.Warn($"Для скидки 'Товар дня' '{discountType.Name}', не указаны товары участвующие в акции");
						continue;
					};
					// Обходим
					foreach (var line in discount.Lines) {
						// Если есть сведения по остаткам
						if (line.Stock != null) {
							// A line that names a specific stock item produces at most one offer,
							// and only if that stock is at the current address.
							var stock = await session.Query<Stock>()
								.FirstOrDefault(x => x.Id == line.Stock.GuidId && x.Address.Id == address.Id);
							if (stock == null) {
								log.Warn(
									$"Не найден остаток '{line.Stock.Product}' ({line.Stock.GuidId}) указанный в скидке '{discountType.Name}' для адреса '{address.NameExt}'");
								continue;
							};
							// Stock already tied to an internet order is reserved, so it is not
							// offered.
							if (stock.InternetOrderId != null) {
								continue;
							};

							var product = await session.Query<Product>().Fetch(x => x.Catalog)
								.FirstOrDefault(x => (Guid?) x.GuidId == stock.ProductGuidId);
							var producer = await session.Query<Producer>()
								.FirstOrDefault(x => (uint?) x.Id == (stock).ProducerId);
							// A stock item with zero quantity is looked up but yields no offer, so
							// a line whose stock has run out adds nothing.
							if (stock.Quantity > 0) {
								var val = new DiscountProductOfTheDay(line.Id, line.DiscountValue,
									discount.Description, stock, product, producer,
									line.Discount.Rounding,
									discountType, line.DiscountMethod);
								result.Add(val);
							}
							continue;
						}
						// Если указано только наименование продукта, то можно
						if (line.Product != null) {
							// A line with only a product gives one offer per matching stock item.
							// For example, two in-stock batches at this address give two entries
							// that share this product.
							var product = await session.Query<Product>().Fetch(x => x.Catalog)
								.FirstOrDefault(x => x.GuidId == line.Product.GuidId);
							// These conditions mirror the specific-stock branch: positive
							// quantity, status 0, the current address, and no internet order.
							var stockQuery = session.Query<Stock>().Where(x =>
								x.ProductGuidId == line.Product.GuidId &&
								x.Quantity > 0 &&
								x.Status == 0 &&
								x.Address.Id == address.Id &&
								x.InternetOrderId == null);
							// Если был указан производитель, фильтруем
							if (line.Producer != null) stockQuery =
								stockQuery.Where(x => x.ProducerId == line.Producer.Id);
							var stockList = await stockQuery.ToList();

							foreach (var stock in stockList) {
								// A producer is looked up only when the stock has a ProducerId;
								// otherwise the offer has no producer.
								var producer = stock.ProducerId == null
									? null
									: await session.Query<Producer>()
										.FirstOrDefault(x => (uint?) x.Id == (stock).ProducerId);
								var val = new DiscountProductOfTheDay(line.Id, line.DiscountValue, discount.Description,
									stock, product, producer, line.Discount.Rounding,
									discountType, line.DiscountMethod);
								result.Add(val);
							}
						};
					}
				}
				// Lines that name neither a stock item nor a product are passed over silently
				// before this point.
				await session.Commit();
				return result;
			}
		}
	}
}
