/*
 * Recalculates retail prices for the waybills whose ids it is given, batch by batch. For each
 * waybill it applies the settings, loaded with their markups, and reports progress against the
 * total count of ids.
 */
namespace DrateMex.Net.Client.Models.Commands
{
	using System;
	using Common;
	using System.Linq;
	using NHibernate;
	using NHibernate.Linq;
	using ReactiveUI;
	using DrateMex.Net.Client.Models;

	public class CalculateRetailCostWaybillCommand : DbCommand
	{
		private Guid[] ids;

		public CalculateRetailCostWaybillCommand(Guid[] ids)
		{
			this.ids = ids;
		}

		public override void Execute()
		{
			InitSession();
			var count = ids.Count();
			var inc = 0;
			ProcessBatch(ids, (session, ids) => {
				var settings = session.Query<Settings>()
					.Fetch(s => s.Markups)
					.ToList()
					.First();
				foreach (var id in ids) {
					var waybill = session.Load<Waybill>(id);
					// The check comes before Calculate, so a cancelled run does not calculate the
					// waybill just loaded. The return only leaves this batch's lambda.
					if (Token.IsCancellationRequested)
						return;
					waybill.Calculate(settings);
					Progress.OnNext(new Progress("Рассчитываем розничную цену", ++inc, count));
				}
			});
		}
	}
}
