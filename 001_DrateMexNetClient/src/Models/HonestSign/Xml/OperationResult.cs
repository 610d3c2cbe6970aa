/*
 * Gives the outcome of processing a document: accepted, rejected or partly accepted. XML writes
 * these as English words, not digits, and Accepted is 0, so it is also the default.
 */
#pragma warning disable 1591

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
	using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    public enum OperationResult {
        
        [Description("Принято")]
        [XmlEnum("Accepted")]
        Accepted = 0,
        
        [Description("Отклонено")]
        [XmlEnum("Rejected")]
        Rejected = 1,
        
        [Description("Принято частично")]
        [XmlEnum("Partial")]
        Partial = 2,
    }
}

#pragma warning restore 1591
