/*
 * Sets up the view of failed uploads: it uses the shared base with the Failed type, is inactive by
 * default, binds Begin and End to its own session keys and marks itself as not current.
 */
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Waybills;
using Microsoft.Win32;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public class UploadMarkingError : UploadMarkingBase
	{
		public UploadMarkingError(UploadMarking parent, bool isActive = false) : 
			base(UploadType.Failed, parent, isActive)
		{
			Parent.SessionValue(Begin, "UploadMarkingBeginError");
			Parent.SessionValue(End, "UploadMarkingEndError");
			IsCurrent.Value = false;
		}
	}
}
