/*
 * Holds one code row of a marking document: an item code in Sgtin or, when Sgtin is null or empty,
 * a box code in Sscc. Gtin returns a stored value when one is present, and otherwise the first 14
 * characters of Sgtin.
 */
using System;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models.HonestSign
{
	public class MarkingDocumentSgtin
	{
		private string _gtin;

		public virtual Guid Id { get; set; }

		public virtual string Sgtin { get; set; }

		public virtual string Gtin
		{
			get
			{
				//иначе фильтруется по gtin полю
				if (!String.IsNullOrEmpty(_gtin))
					return _gtin;
				// A null Sgtin gives null, and a Sgtin shorter than 14 characters makes Substring
				// throw.
				return Sgtin?.Substring(0, 14);
			}
			set { _gtin = value; }
		}

		public virtual string Sscc { get; set; }

		public virtual MarkingDocument Doc { get; set; }

		[Ignore]
		public virtual Guid DocId => Doc.Id;

		[Ignore]
		public virtual bool IsSgtin => !IsSscc;

		[Ignore]
		public virtual bool IsSscc => String.IsNullOrEmpty(Sgtin);

		[Ignore]
		public virtual string SgtinOrSscc => IsSscc ? Sscc : Sgtin;

		//проверяем передан ли код в 1790 документе
		[Ignore]
		public virtual bool Processed { get; set; }

		public MarkingDocumentSgtin()
		{
		}

		public MarkingDocumentSgtin(MarkingDocument doc, string sgtin)
		{
			Sgtin = sgtin;
			// Here the prefix is stored outright, so a null or short sgtin throws at construction.
			Gtin = Sgtin.Substring(0, 14);
			Doc = doc;
		}

		public MarkingDocumentSgtin(MarkingDocument doc, JsonSgtin sgtin)
		{
			Sgtin = sgtin.Id;
			Sscc = sgtin.Sscc;
			Gtin = sgtin.Gtin;
			Doc = doc;
		}
	}
}
