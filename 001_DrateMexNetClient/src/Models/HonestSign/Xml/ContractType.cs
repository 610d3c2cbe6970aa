/*
 * Lists contract kinds. Each kind has Russian display text in Description and a digit string from
 * "1" to "8" that XmlSerializer reads and writes. That string always equals the integer value.
 */
#pragma warning disable 1591

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
	using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <summary>
    /// No member has the value 0. So default(ContractType) matches none, and XmlSerializer rejects
    /// it when writing.
    /// </summary>
    public enum ContractType {
        
        [Description("Купли продажи")]
        [XmlEnum("1")]
        Sale = 1,
        
        [Description("Комиссия")]
        [XmlEnum("2")]
        Commision = 2,
        
        [Description("Агентский")]
        [XmlEnum("3")]
        Agent = 3,
        
        [Description("Передача на безвозмездной основе")]
        [XmlEnum("4")]
        RoyalityFree = 4,
        
        [Description("Возврат контрактному производителю")]
        [XmlEnum("5")]
        Return = 5,
        
        [Description("Государственное лекарственное обеспечение")]
        [XmlEnum("6")]
        Goverment = 6,
        
        [Description("Договор консигнации")]
        [XmlEnum("7")]
        Consignation = 7,
        
        [Description("Собственные стредства")]
        [XmlEnum("8")]
        OwnFunds = 8,
    }
}

#pragma warning restore 1591
