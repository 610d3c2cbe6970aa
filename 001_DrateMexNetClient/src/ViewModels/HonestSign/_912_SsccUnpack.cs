/*
 * Wraps a _912_SsccUnpack document for display; the constructor only casts the incoming document
 * into Doc, so a document of another type leaves Doc empty, and this class itself fetches nothing
 * through the client.
 */
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Common.Tools;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	public class _912_SsccUnpack : BaseDocumentView
	{
		public NotifyValue<Models.HonestSign.Xml._912_SsccUnpack> Doc
		{ get; set; } = new NotifyValue<Models.HonestSign.Xml._912_SsccUnpack>();

		public _912_SsccUnpack(IHsClient connect, BaseDocument doc) : base(connect)
		{
			Doc.Value = doc as Models.HonestSign.Xml._912_SsccUnpack;
		}
	}
}
