/*
 * Records a stock quantity at a date and fetches the earliest record through an NHibernate
 * stateless session, optionally rejecting a start date that precedes it.
 */
using System;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using Common.Tools.Calendar;
using NHibernate;

namespace DrateMex.Net.Client.Models
{
	public class StockSnapshoot
	{
		public virtual Guid Id { get; set; }
		public virtual Guid StockId { get; set; }
		public virtual DateTime Date { get; set; }
		public virtual int Quantity { get; set; }

		/// <summary>
		/// Tells the user to raise the history load depth to one more than MonthsFrom counts
		/// between begin and today.
		/// </summary>
		public static string GetMessageIncreaseDepth(DateTime begin)
		{
			var depth = DateTime.Today.MonthsFrom(begin) + 1;
			return "Данные для подготовки отчета не были загружены, увеличьте настройку"
				+ $" \"Глубина загрузки истории документов при кумулятивном обновлении\" до {depth} и выполните кумулятивное обновление.";
		}

		public static StockSnapshoot GetSnapshoot(IStatelessSession session)
		{
			return session.Query<StockSnapshoot>().OrderBy(i => i.Date).FirstOrDefault();
		}

		public static StockSnapshoot GetSnapshoot(IStatelessSession session, DateTime begin)
		{
			var snapshoot = session.Query<StockSnapshoot>().OrderBy(i => i.Date).FirstOrDefault();
			// With no snapshots min is null, so the lifted comparison is false and null is
			// returned without throwing.
			var min = snapshoot?.Date;
			if (begin < min)
				throw new EndUserException(GetMessageIncreaseDepth(begin));
			return snapshoot;
		}
	}
}
