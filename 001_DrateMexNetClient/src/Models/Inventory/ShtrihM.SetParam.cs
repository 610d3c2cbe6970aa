/*
 * Writes one tagged value to a late-bound device object: each overload sets TagNumber, a fixed
 * type code and the value property for its parameter type, then calls FnAddTag when tagId is given
 * or FNSendTagOperation otherwise. Members resolve at runtime through dynamic.
 */
using System;
using System.Reactive.Linq;
using Common.Tools;
using static System.FormattableString;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		/// <summary>
		/// The overload is picked by the static type of value, so an int argument takes the integer
		/// form, not the double one.
		/// </summary>
		private static void SetParam(dynamic dev, int tag, string value, int? tagId = null)
		{
			dev.TagNumber = tag;
			dev.TagType = 7;
			dev.TagValueStr = value;
			// Any tagId, even 0, takes the FnAddTag path.
			if (tagId.HasValue) {
				dev.TagId = tagId;
				dev.FnAddTag();
				return;
			}
			dev.FNSendTagOperation();
		}

		private static void SetParam(dynamic dev, int tag, int value, int? tagId = null)
		{
			dev.TagNumber = tag;
			dev.TagType = 2;
			dev.TagValueInt = value;
			if (tagId.HasValue) {
				dev.TagId = tagId;
				dev.FnAddTag();
				return;
			}
			dev.FNSendTagOperation();
		}

		private static void SetParam(dynamic dev, int tag, double value, int? tagId = null)
		{
			dev.TagNumber = tag;
			dev.TagType = 11;
			dev.TagValueFLNV = value;
			if (tagId.HasValue) {
				dev.TagId = tagId;
				dev.FnAddTag();
				return;
			}
			dev.FNSendTagOperation();
		}

		private static void SetParam(dynamic dev, int tag, byte[] value, int? tagId = null)
		{
			dev.TagNumber = tag;
			dev.TagType = 3;
			dev.TagValueLNV = value;
			if (tagId.HasValue) {
				dev.TagId = tagId;
				dev.FnAddTag();
				return;
			}
			dev.FNSendTagOperation();
		}
	}
}
