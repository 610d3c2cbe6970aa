/*
 * Lists funding sources, from own funds to mixed budgets. They are written as the digit strings
 * "1" to "5", each matching its integer value, and Description holds the Russian display text.
 */
#pragma warning disable 1591

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
	using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <summary>
    /// Values start at 1, so an unset 0 matches no member.
    /// </summary>
    public enum FundsType {
        
        [Description("Cобственные средства")]
        [XmlEnum("1")]
        Own = 1,
        
        [Description("Cредства федерального бюджета")]
        [XmlEnum("2")]
        Federal = 2,
        
        [Description("Cредства регионального бюджета")]
        [XmlEnum("3")]
        Regional = 3,
        
        [Description("Средства бюджетов внебюджетных фондов")]
        [XmlEnum("4")]
        Extrabudgetary = 4,
        
        [Description("Смешанные средства бюджетов")]
        [XmlEnum("5")]
        Mixed = 5,
    }
}

#pragma warning restore 1591
