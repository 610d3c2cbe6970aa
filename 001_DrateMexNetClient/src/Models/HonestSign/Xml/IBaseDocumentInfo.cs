/*
 * Lets documents share a settable subject identifier and operation date through one interface.
 */
#pragma warning disable 1591

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{    
    public interface IBaseDocumentInfo {
        
        string SubjectId { get; set; }
        
        System.DateTime OperationDate { get; set; }
    }
}

#pragma warning restore 1591
