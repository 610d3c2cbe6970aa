/*
 * Processing stages of an uploaded document, from upload through core processing to either a
 * prepared answer or a failure. Each stage has a Russian label.
 */
using System.ComponentModel;
using Common.NHibernate;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    /// <summary>
    /// StringEnumConverter makes Newtonsoft.Json read and write these members by name, for example
    /// "FAILED". Renaming a member breaks parsing, while reordering members does not.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    [Ignore]
    public enum DocumentStatus
    {
        [Description("Загрузка документа")]
        UPLOADING_DOCUMENT,

        [Description("Первичная обработка документа")]
        PROCESSING_DOCUMENT,

        [Description("Обработка документа системой")]
        CORE_PROCESSING_DOCUMENT,

        [Description("Подготовка ответа")]
        CORE_PROCESSED_DOCUMENT,

        [Description("Документ обработан, ответ подготовлен")]
        PROCESSED_DOCUMENT,

        [Description("Ошибка обработки")]
        FAILED,

        [Description("Ошибка обработки, ответ подготовлен")]
        FAILED_RESULT_READY
    }
}
