/*
 * Lifecycle states of a serialized unit, each paired with a Russian label for display. Members are
 * named in lower snake case so that their names are the status strings themselves; with
 * StringEnumConverter, Newtonsoft.Json reads the text "in_sale" as in_sale. The numeric values
 * follow declaration order.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    /// <summary>
    /// An incoming status string that matches no member name fails to deserialize. Supporting a new
    /// status means adding a member spelled exactly as the text.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SgtinStatus
    {
        /// <summary>
        /// As the first member, marked has the value 0, so an unset status reads as marked.
        /// </summary>
        [Description("Ожидает выпуска")]
        marked,
        [Description("Первичная обработка документа")]
        lp_sampled,
        [Description("ОПередан на уничтожение")]
        moved_for_disposal,
        [Description("Уничтожен")]
        disposed,
        [Description("Выведен из оборота")]
        out_of_circulation,
        [Description("Ожидает подтверждения получения собственником")]
        transfered_to_owner,
        [Description("Отгружен в РФ")]
        shipped,
        [Description("Ввезен на территорию РФ")]
        arrived,
        [Description("Задекларирован")]
        declared,
        [Description("В обороте")]
        in_circulation,
        [Description("Отгружен")]
        in_realization,
        [Description("Оборот приостановлен")]
        paused_circulation,
        /// <summary>
        /// in_sale, in_discount_prescription_sale and in_medical_use have in_partial_* counterparts
        /// further down, labelled as partly sold, partly dispensed and partly issued.
        /// </summary>
        [Description("Продан в розницу")]
        in_sale,
        [Description("Отпущен по льготному рецепту")]
        in_discount_prescription_sale,
        [Description("Выдан для медицинского применения")]
        in_medical_use,
        [Description("Перемаркирован")]
        relabeled,
        [Description("Реэкспорт")]
        reexported,
        [Description("Ожидает передачи собственнику")]
        released_contract,
        [Description("Ожидает отгрузки в РФ")]
        released_foreign,
        [Description("Отгружен на незарегистрированное место деятельности")]
        moved_to_unregistered,
        [Description("Срок годности истек")]
        expired,
        [Description("Ожидает подтверждения смены собственника")]
        change_owner,
        [Description("Ожидает подтверждения получения новым владельцем")]
        change_owner_state_gov,
        [Description("Ожидает подтверждения возврата приостановленных лекарственных препаратов")]
        confirm_return_paused,
        [Description("Выведен из оборота (накопленный в рамках эксперимента)")]
        experiment_outbound,
        [Description("Частично выдан для медицинского применения")]
        in_partial_medical_use,
        [Description("Частично продан в розницу")]
        in_partial_sale,
        [Description("Частично отпущен по льготному рецепту")]
        in_partial_discount_prescription_sale,
        [Description("Отгружен в ЕАЭС")]
        moved_to_eeu,
        [Description("Принят на склад из ЗТК")]
        moved_to_warehouse,
        /// <summary>
        /// emission and emitted share one label, as do moved_to_warehouse and declared_warehouse. A
        /// label therefore does not identify a single member.
        /// </summary>
        [Description("Эмитирован")]
        emission,
        /// <summary>
        /// Per their labels, ofd_retail_error, ofd_discount_prescription_error,
        /// discount_prescription_error and med_care_error record a sale or an issue that was
        /// registered with an error.
        /// </summary>
        [Description("Продан в розницу с использованием ККТ с ошибкой")]
        ofd_retail_error,
        [Description("Отпущен по льготному рецепту с использованием ККТ с ошибкой")]
        ofd_discount_prescription_error,
        [Description("Ожидает ввода в оборот собственником")]
        transferred_for_release,
        [Description("Эмитирован")]
        emitted,
        /// <summary>
        /// Per their labels, marked_not_paid and released_foreign_not_paid are unpaid forms of
        /// marked and released_foreign, and expired_not_paid marks that the payment wait ran out.
        /// </summary>
        [Description("Ожидает выпуска, не оплачен")]
        marked_not_paid,
        [Description("Ожидает отгрузки в РФ, не оплачен")]
        released_foreign_not_paid,
        [Description("Истек срок ожидания оплаты")]
        expired_not_paid,
        [Description("Эмитирован, готов к использованию")]
        emitted_paid,
        [Description("Отпущен по льготному рецепту с использованием РВ с ошибкой")]
        discount_prescription_error,
        [Description("Выдан для медицинского применения с использованием РВ с ошибкой")]
        med_care_error,
        [Description("Принят на склад из ЗТК")]
        declared_warehouse,
        [Description("Передан для маркировки в ЗТК")]
        transferred_to_customs,
        [Description("Ожидает подтверждения импортером")]
        transferred_to_importer,
        [Description("В арбитраже")]
        in_arbitration,
        [Description("Ожидает подтверждения")]
        waiting_confirmation,
        [Description("Ожидает подтверждения возврата")]
        transfer_to_production,
        [Description("Ожидает подтверждения корректировки")]
        waiting_change_property,
        /// <summary>
        /// eliminated is the last member, so appending new statuses after it keeps every existing
        /// number unchanged.
        /// </summary>
        [Description("Не использован")]
        eliminated
    }
}
