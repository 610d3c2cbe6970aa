/*
 * Builds a per-check breakdown of sales for one product within an inclusive range of days. The
 * product is matched either by product id and producer or by product name, and the sales are for
 * one cashier, or for all cashiers when the cashier id is -1. LoadData fetches the matching check
 * lines together with their checks. It wraps each one in a SaleCashierDetailLine, which copies the
 * line, adds its check's header and derives bonus totals. InitPage reruns LoadData on every
 * database reload signal and pushes the result into Lines, and sets or looks up the cashier
 * caption separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using Common.NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class SaleCashierDetailLine : CheckLine
	{
		/// <summary>
		/// Cумма бонусов от реализованной наценки
		/// </summary>
		public virtual decimal MarkupBonusSum { get => MarkupBonus * Quantity; }

		/// <summary>
		/// Per-unit bonus scaled by quantity, in the same way as the other two bonus sums.
		/// </summary>
		public virtual decimal JunkBonusSum { get => JunkBonus * Quantity; }

		/// <summary>
		/// Cумма бонусов за продажу маркетинговых товаров
		/// </summary>
		public virtual decimal EmployeeBonusSum { get => EmployeeBonus * Quantity; }

		/// <summary>
		/// Total of the three per-line bonus sums; RevenueShareSum takes its percentage share of
		/// this value.
		/// </summary>
		public virtual decimal BonusesSum { get => EmployeeBonusSum + MarkupBonusSum + JunkBonusSum; }

		/// <summary>
		/// Коэффициента участия в процентах
		/// </summary>
		public virtual decimal RevenueShare { get; set; }

		/// <summary>
		/// RevenueShare is a percentage, and the result is rounded to two places with
		/// decimal.Round's default to-even rule: bonuses of 12.25 at a share of 50 give 6.125,
		/// which is stored as 6.12.
		/// </summary>
		public virtual decimal RevenueShareSum { get => decimal.Round(BonusesSum * RevenueShare / 100, 2); }

		public virtual Guid CheckId { get; set; }
		public virtual CheckType CheckType { get; set; }
		public virtual string CheckNumber { get; set; }
		public virtual DateTime CheckDate { get; set; }

		public SaleCashierDetailLine()
		{
		}

		/// <summary>
		/// Reads header fields from line.Doc, so Doc must be non-null; LoadData fetches Doc eagerly
		/// for this reason.
		/// </summary>
		public SaleCashierDetailLine(CheckLine line)
		{
			Stock.Copy(line, this);
			CheckId = line.Doc.Id;
			CheckNumber = line.Doc.NumberDoc;
			CheckDate = line.Doc.Date;
			CheckType = line.Doc.CheckType;
			RevenueShare = line.Doc.RevenueShare;
		}
	}

	public class SaleCashierDetails : SlimScreen
	{
		public SaleCashierDetails(int cashierId, DateTime begin, DateTime end, bool showBonusColumn)
		{
			CashierId = cashierId;
			Begin = begin;
			End = end;
			IsShowBonusColumn = showBonusColumn;
			InitPage();
		}

		public SaleCashierDetails(int cashierId, DateTime begin, DateTime end, Guid? productId, uint? producerId, bool showBonusColumn)
			: this(cashierId, begin, end, showBonusColumn)
		{
			ProductId = productId;
			ProducerId = producerId;
		}


		public SaleCashierDetails(int cashierId, DateTime begin, DateTime end, string product, bool showBonusColumn)
			: this(cashierId, begin, end, showBonusColumn)
		{
			Product = product;
		}

		public bool IsShowBonusColumn { get; set; }

		public int CashierId { get; set; }

		public Guid? ProductId { get; set; }
		public uint? ProducerId { get; set; }
		public string Product { get; set; }

		public NotifyValue<List<SaleCashierDetailLine>> Stat { get; set; }

		public DateTime Begin { get; set; }
		public DateTime End { get; set; }

		public NotifyValue<string> Cashier { get; set; }

		public NotifyValue<List<SaleCashierDetailLine>> Lines { get; set; }
		public NotifyValue<SaleCashierDetailLine> CurrentLine { get; set; }

		private	void InitPage()
		{
			DisplayName = "Детализация продаж по товару";

			TrackDb(typeof(CheckLine));

			// Each reload signal runs LoadData through RxQuery and sends its list to Lines;
			// LoadData reads the filter properties when it runs, not when this subscription is
			// made.
			DbReloadToken.SelectMany(_ => RxQuery(s => LoadData(s)))
				.Subscribe(Lines);

			// -1 is the all-cashiers value, and LoadData tests for the same value.
			if (CashierId == -1) {
				Cashier.Value = "По всем сотрудникам";
			}
			else {
				// Yields null when no cashier has this id.
				RxQuery(s => s.Query<Cashier>().FirstOrDefault(x => x.Id == CashierId)?.Name)
					.Subscribe(Cashier);
			}
		}

		public List<SaleCashierDetailLine> LoadData(NHibernate.IStatelessSession session)
		{
			// The upper bound is the day after End with a strict less-than, so lines from the
			// whole End day are kept. When ProductId is set, a line must match both the product id
			// and the producer; otherwise it is matched by product name.
			var lines = session.Query<CheckLine>()
				.Fetch(x => x.Doc)
				.Fetch(x => x.Stock)
				.Where(x => x.Doc.Date >= Begin)
				.Where(x => x.Doc.Date < End.AddDays(1))
				.Where(x => CashierId == -1 || x.Doc.LoginId == CashierId)
				.Where(x => (ProductId.HasValue && x.ProductGuidId == ProductId && x.ProducerId == ProducerId)
					|| (!ProductId.HasValue && x.Product == Product))
				.OrderBy(x => x.Doc.Date)
				.ToList();

			return lines.Select(x => new SaleCashierDetailLine(x)).ToList();
		}
	}
}
