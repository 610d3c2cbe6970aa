/*
 * Payment states with labels, numbered 0 to 4 in order: paid, selected for the payment queue,
 * being queued, queued, and not paid in time. PaySuccessful is the default.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    public enum BillingState
    {
        [Description("Успешно оплачен")]
        PaySuccessful,
        [Description("Выбран для перемещения в очередь на оплату")]
        SelectToQueue,
        [Description("Помещается в очередь на оплату")]
        MoveToQueue,
        [Description("Помещен в очередь на оплату")]
        InQueuePay,
        [Description("Не оплачен в установленные сроки")]
        NotPaid
    }
}
