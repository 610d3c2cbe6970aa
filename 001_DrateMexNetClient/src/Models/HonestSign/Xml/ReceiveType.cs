/*
 * Gives the reason for a receipt: an incoming delivery, a customer return or a re-sort. They are
 * serialized as "1" to "3", matching each integer value.
 */
#pragma warning disable 1591

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
	using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    public enum ReceiveType {
        
        [Description("Поступление")]
        [XmlEnum("1")]
        Receipt = 1,
        
        [Description("Возврат от покупателя")]
        [XmlEnum("2")]
        Return = 2,
        
        [Description("Пересорт")]
        [XmlEnum("3")]
        ReSort = 3,
    }
}

#pragma warning restore 1591
