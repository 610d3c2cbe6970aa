/*
 * View for a result document that exposes the parsed document and whether its error or warning
 * lists have entries.
 */
using System.Linq;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Xml;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	public class _200_Result : BaseDocumentView
	{
		public _200_Result(IHsClient connect, BaseDocument doc) : base(connect)
		{
			// Doc is null when another document type is passed.
			Doc = doc as Models.HonestSign.Xml._200_Result;
		}

		public Models.HonestSign.Xml._200_Result Doc { get; set; }

		public bool IsShowErrors => Doc.Errors?.Any() == true;
		public bool IsShowWarnings => Doc.Warnings?.Any() == true;
	}
}
