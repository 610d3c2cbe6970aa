/*
 * Gives the kind of turnover, sale or return, serialized as "1" and "2". The default, zero,
 * matches neither member.
 */
#pragma warning disable 1591

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
	using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    public enum TurnoverType {
        
        [Description("Продажа")]
        [XmlEnum("1")]
        Sale = 1,
        
        [Description("Возврат")]
        [XmlEnum("2")]
        Return = 2,
    }
}
#pragma warning restore 1591
