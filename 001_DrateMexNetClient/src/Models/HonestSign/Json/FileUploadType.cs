/*
 * The channel a file was uploaded through, numbered 0 to 4 by declaration order, with short
 * Russian or Latin labels.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    public enum FileUploadType
    {
        [Description("УСО")]
        Uso,
        [Description("Личный кабинет")]
        Lk,
        [Description("API")]
        Api,
        [Description("ОФД")]
        Ofd,
        [Description("СКЗКМ")]
        SKZKM
    }
}
