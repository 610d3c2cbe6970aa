using Common.NHibernate;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
	/// <summary>
	/// Where the marking system keeps the XML of a document or of its receipt: a download request
	/// answers with a link to the file.
	/// </summary>
	[Ignore]
	public class DocumentReestr
	{
		[JsonProperty("link")]
		public virtual string Link { get; set; }
	}
}
