/*
 * Links one scanned marking code, kept both as the matched code and as the raw scan text, to a
 * check line and its check for persistence.
 */
using System;
using System.Reactive.Linq;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Contract;
using Common.NHibernate;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class CheckLineSgtin
	{
		public CheckLineSgtin()
		{
		}

		/// <summary>
		/// The check is taken from line.Doc at construction, so the line should already belong to a
		/// check.
		/// </summary>
		public CheckLineSgtin(string sgtin, string rawSgtin, CheckLine line)
		{
			Sgtin = sgtin;
			RawSgtin = rawSgtin;
			Check = line.Doc;
			CheckLine = line;
		}

		public virtual Guid Id { get; set; }

		public virtual string Sgtin { get; set; }

		public virtual string RawSgtin { get; set; }

		public virtual Check Check { get; set; }

		public virtual CheckLine CheckLine { get; set; }

		[Ignore]
		public virtual uint KKTMarkingResult { get; set; }
	}
}
