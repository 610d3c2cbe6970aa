/*
 * Bit flags that name reference dictionaries, each with a Russian label. Every member is a
 * distinct power of two from 1 to 1024, so any set of dictionaries fits in one value.
 */
using System;
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    /// <summary>
    /// With Flags, a combination is a bitwise OR. For example, TypesDiscount | BonusCard is 1 + 4 =
    /// 5, and 0 means no dictionary is selected.
    /// </summary>
    [Flags]
    public enum DictionaryWebType
    {
        [Description("Виды скидок")]
        TypesDiscount = 1,
        [Description("Дисконтные карты")]
        DiscontCard = 2,
        [Description("Бонусные карты")]
        BonusCard = 4,
        [Description("Распаковка")]
        Unboxing = 8,
        [Description("Контрагенты")]
        Contractors = 16,
        [Description("Подарочные сертификаты/карты")]
        GiftCards = 32,
        [Description("Врачи")]
        Doctors = 64,
        [Description("Фиксированные цены")]
        FixPrices = 128,
        [Description("Списки товаров")]
        ListsProduct = 256,
        [Description("Справочник приоритетов")]
        Orders = 512,
        [Description("Страховая компания")]
        InsuranceCompanies = 1024
    }
}
