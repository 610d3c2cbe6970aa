/*
 * Upload step of type Success. On construction it binds Begin and End to session values under its
 * own keys and starts as not current.
 */
namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
    public class UploadMarkingSuccess : UploadMarkingBase
    {
        public UploadMarkingSuccess(UploadMarking parent, bool isActive = false) :
            base(UploadType.Success, parent, isActive)
        {
            Parent.SessionValue(Begin, "UploadMarkingBeginSuccess");
            Parent.SessionValue(End, "UploadMarkingEndSuccess");
            IsCurrent.Value = false;
        }
    }
}
