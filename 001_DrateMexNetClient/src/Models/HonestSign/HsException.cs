/*
 * Exception for HsErrorCode failures that keeps the raw error code string and a coarse
 * classification of it.
 */
using System;

namespace DrateMex.Net.Client.Models.HonestSign
{
    //B2B-7222 Мобильное приложение - Доработки для ГИС МТ
    public class HsException : Exception
    {
        public HsException() {}

        public HsException(string errorCode, string message) : base(message)
        {
            RawErrorCode = errorCode;
            // Only the exact code "api.not_found" maps to NotFound; any other value, including
            // null, becomes Unknown.
            ErrorCode = errorCode == "api.not_found" ? HsErrorCode.NotFound : HsErrorCode.Unknown;
        }

        public HsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public string RawErrorCode { get; set; }
        public HsErrorCode ErrorCode { get; set; }
    }
}
