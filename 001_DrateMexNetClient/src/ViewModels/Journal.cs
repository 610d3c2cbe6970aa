/*
 * Lists the download journal, newest record first. The list loads once on opening and reloads from
 * the database each time a JournalRecord is published on the bus. Open and Show hand the record's
 * file name to result objects.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels
{
	public class Journal : SlimScreen
	{
		public Journal()
		{
			DisplayName = "Журнал загрузок";
			Items = new NotifyValue<System.Collections.Generic.List<JournalRecord>>();
			// The null start value sets off the first load; Switch drops an older query once a
			// newer one begins; the subscription ends with CloseCancellation.
			Bus.Listen<JournalRecord>()
				.Merge(Observable.Return<JournalRecord>(null))
				.Select(_ =>
					RxQuery(x =>
					{
						return x.Query<JournalRecord>()
							.OrderByDescending(o => o.CreateAt)
							.ToList();
					}))
				.Switch()
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<System.Collections.Generic.List<JournalRecord>> Items { get; set; }

		public Caliburn.Micro.IResult Open(JournalRecord record)
		{
			return new OpenResult(record.Filename);
		}

		public Caliburn.Micro.IResult Show(JournalRecord record)
		{
			return new SelectResult(record.Filename);
		}
	}
}
