/*
 * Persisted entity recording a loaded document's supplier, type, original file name and whether it
 * was delivered.
 */
using Common.NHibernate;
using System;

namespace DrateMex.Net.Client.Models
{
	public class LoadedDocument
	{
		public virtual uint Id { get; set; }
		public virtual Supplier Supplier { get; set; }
		public virtual DocumentType Type { get; set; }
		public virtual string OriginFilename { get; set; }
		public virtual bool IsDocDelivered { get; set; }
	}
}
