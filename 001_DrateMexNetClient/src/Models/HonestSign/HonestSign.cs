/*
 * Two holder classes, each pairing a Guid with raw XML text; XmlTicket has the same shape as
 * XmlDocument and holds the receipt text.
 */
using System;

namespace DrateMex.Net.Client.Models.HonestSign
{
	public class XmlDocument
	{
		public XmlDocument()
		{
		}

		public XmlDocument(Guid id, string xml)
		{
			Id = id;
			Xml = xml;
		}

		public virtual Guid Id { get; set; }
		public virtual string Xml { get; set; }
	}

	// Квитанция после отправки документа
	public class XmlTicket
	{
		public XmlTicket()
		{
		}

		public XmlTicket(Guid id, string xml)
		{
			Id = id;
			Xml = xml;
		}

		public virtual Guid Id { get; set; }
		public virtual string Xml { get; set; }
	}
}
