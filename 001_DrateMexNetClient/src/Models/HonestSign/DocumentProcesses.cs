/*
 * Document processing states, numbered from 0 in declaration order and each labelled in Russian.
 * They cover received, processed fully or partly, no match found, error, return document created,
 * sent, accepted, rejected and partly accepted. Inserting a member in the middle shifts every
 * later number.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign
{
    public enum DocumentProcesses
    {
        [Description("Получен")]
        Received,
        [Description("Обработан")]
        Procceed,
        [Description("Обработано частично")]
        PartitalProcceed,
        [Description("Сопоставление не найдено")]
        NotProcceed,
        [Description("Ошибка обработки")]
        Error,
        [Description("Сформирован документ Возврата")]
        ReturnDoc,
        [Description("Отправлен")]
        Sent,
        [Description("Принято")]
        Accepted,
        [Description("Отклонено")]
        Rejected,
        [Description("Принято частично")]
        PartialAccepted
    }
}
