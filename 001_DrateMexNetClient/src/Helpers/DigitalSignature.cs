/*
 * Signs data with certificates from the current user's personal store and checks that a chosen
 * certificate can be used. GetListCertificate builds one display string per certificate.
 * GetCertificate finds a certificate by that same string, so a name saved from the list can be
 * found again, and falls back to a shorter "subject - issuer" form. Validate checks the validity
 * dates and builds a chain. ValidateToElectronicRecipe parses the subject to require INN and
 * numeric OGRN values, then compares the certificate text with the configured INN. Every failure
 * is raised as an EndUserException carrying a message for the user.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Helpers.Crypto;
using Common.Tools;
using System.Linq;
using System.Collections.Generic;

namespace DrateMex.Net.Client.Helpers
{
    public static class DigitalSignature
    {
        /// <summary>
        /// Encodes the text as UTF-8 and passes it to the byte overload, so both overloads return
        /// the same Base64 text for the same content.
        /// </summary>
        public static string SignDeatached(this X509Certificate2 certificate, string data)
        {
            return certificate.SignDeatached(Encoding.UTF8.GetBytes(data));
        }

        public static string SignDeatached(this X509Certificate2 certificate, byte[] bytes)
        {
            // Returns Base64 text of whatever NativeCrypto.Sign produces for these bytes and this
            // certificate.
            return Convert.ToBase64String(NativeCrypto.Sign(bytes, certificate));
        }

        public static string[] GetListCertificate()
        {
            // StoreName.My without a location opens the current user's personal store.
            var my = new X509Store(StoreName.My);
            try {
                my.Open(OpenFlags.ReadOnly);
                // The format is subject simple name, issuer simple name, serial, validity dates
                // and algorithm. GetCertificate rebuilds the same string to compare, so the two
                // must be changed together. The dates use the current culture's short date format.
                return my.Certificates.OfType<X509Certificate2>()
                    .Select(x => $"{x.GetNameInfo(X509NameType.SimpleName, false)} - {x.GetNameInfo(X509NameType.SimpleName, true)} ({x.SerialNumber}), {x.NotBefore.ToShortDateString()}-{x.NotAfter.ToShortDateString()}, {x.SignatureAlgorithm.FriendlyName}")
                    .ToArray();
            }
            finally {
                // Runs in finally, so the store is closed even when enumeration throws.
                my.Close();
            }
        }

        public static X509Certificate2 GetCertificate(string name)
        {
            // A null or empty setting means no certificate is configured. The check happens before
            // the store is opened.
            if (String.IsNullOrEmpty(name))
                throw new EndUserException("Сертификат для подписи не настроен.");
            var my = new X509Store(StoreName.My);
            try {
                my.Open(OpenFlags.ReadOnly);
                var cert = my.Certificates.OfType<X509Certificate2>()
                    .FirstOrDefault(x => $"{x.GetNameInfo(X509NameType.SimpleName, false)} - {x.GetNameInfo(X509NameType.SimpleName, true)} ({x.SerialNumber}), {x.NotBefore.ToShortDateString()}-{x.NotAfter.ToShortDateString()}, {x.SignatureAlgorithm.FriendlyName}" == name);
                //если не нашли, то пробуем искать по началу имени сертификата, как прежде, т.к. по новом имя в настройках может быть не то, какое будет найдено
                if (cert == null)
                    cert = my.Certificates.OfType<X509Certificate2>()
                        .FirstOrDefault(x => $"{x.GetNameInfo(X509NameType.SimpleName, false)} - {x.GetNameInfo(X509NameType.SimpleName, true)}" == name);
                // Reached only when neither the full form nor the "subject - issuer" form matches.
                if (cert == null)
                    throw new EndUserException($"Сертификат '{name}' не найден.");
                return cert;
            }
            finally {
                my.Close();
            }
        }

        public static X509Certificate2 Validate(this X509Certificate2 cert)
        {
            if (cert == null)
                throw new EndUserException("Ошибка проверки ЭЦП!\nСертификат не найден");

            // Subject name plus the last four serial characters, for example serial ending "7F3C"
            // gives "Name (7F3C)". If SerialNumber is null, the parentheses are empty.
            var certName = $"{cert.GetNameInfo(X509NameType.SimpleName, false)} ({cert.SerialNumber?.Substring(cert.SerialNumber.Length - 4, 4)})";
            // Only dates are compared, and both bounds exclude today. A certificate whose NotAfter
            // or NotBefore falls on today is rejected.
            if (cert.NotAfter.Date <= SystemTime.Today().Date
                || cert.NotBefore.Date >= SystemTime.Today().Date)
                throw new EndUserException($"Срок действия Вашего сертификата '{certName}' ЭЦП истек или еще не наступил. Необходимо обратиться в организацию предоставляющую Вам поддержку КриптоПро и ЭЦП. RenveLia ни как не может помочь в решении этого вопроса.");

            var chain = new X509Chain();
            try {
                // The chain is built with no revocation lookup and with every
                // X509VerificationFlags option set.
                chain.ChainPolicy = new X509ChainPolicy() {
                    RevocationMode = X509RevocationMode.NoCheck,
                    RevocationFlag = X509RevocationFlag.EntireChain,
                    VerificationFlags = X509VerificationFlags.AllFlags
                };
                if (!chain.Build(cert))
                    throw new EndUserException($"Ошибка проверки ЭЦП!\nНе удалось проверить отзыв сертификата или сертификат '{certName}' не является действительным");
            }
            finally {
                // Clears the chain state whether Build succeeded, failed or threw.
                chain.Reset();
            }
            return cert;
        }
        /// <summary>
        /// Reports whether CryptAcquireCertificatePrivateKey reaches the certificate's private key.
        /// The silent flag makes the call fail instead of prompting the user.
        /// </summary>
        public static bool GetPrivateKey(X509Certificate2 cert)
        {
            var hProv = IntPtr.Zero;
            var pfCallerFreeProv = false;
            var dwFlags = WinApi.CryptAcquireKeyFlags.CRYPT_ACQUIRE_SILENT_FLAG;
            uint pdwKeySpec = 0;
            return WinApi.CryptAcquireCertificatePrivateKey(cert.Handle,
                dwFlags,
                IntPtr.Zero,
                ref hProv,
                ref pdwKeySpec,
                ref pfCallerFreeProv);
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure throws: certificate present, INN
        /// configured, INN and OGRN in the subject, dates combined with INN, dates alone, INN in
        /// the certificate text, then Verify.
        /// </summary>
        public static X509Certificate2 ValidateToElectronicRecipe(this X509Certificate2 cert, WaybillSettings waybillSettings)
        {
            if (cert == null)
                throw new EndUserException(
                    "Обмен данными с АИС ЭР невозможен.\nОшибка проверки ЭЦП! Сертификат не найден.\n Выберете сертификат ЭЦП в настройках программы на вкладке Честный знак");

            // Only null is rejected here. The value is used in the substring checks below.
            if (waybillSettings.Inn == null)
                throw new EndUserException(
                    "Обмен данными с АИС ЭР невозможен. Не заполнен ИНН в настройках программы - вкладка - \"Накладные\"");

            var INN = new StringBuilder();
            var OGRN = new StringBuilder();
            // Subject attributes are matched by Russian label, Latin label or OID, and values of
            // every alias are gathered into one builder.
            foreach (var item in ParseCertificatesSubject(cert.Subject))
            {
                switch(item.Key)
                {
                    case "ИНН": // строковое представление ОИД (1.2.643.3.131.1.1) если ЭЦП  юр. лица указать ИНН юр лица 
                    case "INN":
                    case "ИНН ЮЛ": //строковое представление ОИД (1.2.643.100.4) ИНН юридического лица
                    case "INNLE":
                    case "1.2.643.3.131.1.1":
                    case "1.2.643.100.4":
                        // Several matching attributes are appended together, so values 123 and 456
                        // give 123456.
                        INN.Append(item.Value);
                        break;
                    case "ОГРНИП": //строковое представление ОИД (1.2.643.100.5) ОГРНИП ИП
                    case "OGRNIP":
                    case "1.2.643.100.1":
                    case "1.2.643.100.5":
                    case "ОГРН": // строковое представление ОИД (1.2.643.100.1) ОГРН юр. лица указать ОГРН юр лица
                    case "OGRN":
                        OGRN.Append(item.Value);
                        break;
                }
            }

            if(INN.Length == 0)
                throw new EndUserException(
                    "Обмен данными с АИС ЭР невозможен. Не заполнено поле ИНН в вашей ЭЦП. Вам необходимо обратиться в организацию предоставляющую Вам поддержку ЭЦП. RenveLia ни как не может помочь в решении этого вопроса.");

            // OGRN must be present and parse as a decimal number. Appended OGRN and OGRNIP digits
            // still parse.
            if (OGRN.Length == 0 || !decimal.TryParse(OGRN.ToString(), out _))
                throw new EndUserException(
                   "Обмен данными с АИС ЭР невозможен. Не заполнено поле ОГРН в вашей ЭЦП. Вам необходимо обратиться в организацию предоставляющую Вам поддержку ЭЦП. RenveLia ни как не может помочь в решении этого вопроса.");

            // An out-of-date certificate that also lacks the configured INN gets one combined
            // message. If only the dates fail, the check below reports that alone.
            if (cert.NotAfter.Date <= SystemTime.Today().Date
                || cert.NotBefore.Date >= SystemTime.Today().Date)
            {
                if(!cert.ToString().Contains(waybillSettings.Inn))
                    throw new EndUserException(
                   $"Обмен данными с АИС ЭР невозможен, так как:\n - истек или еще не наступил срок действия вашей ЭЦП;\n- ЭЦП принадлежит другой организации с ИНН {INN}.\nВам необходимо использовать ЭЦП организации с ИНН {waybillSettings.Inn}");
            }
            

            if (cert.NotAfter.Date <= SystemTime.Today().Date
                || cert.NotBefore.Date >= SystemTime.Today().Date)
                throw new EndUserException(
                    "Обмен данными с АИС ЭР невозможен, так как истек или еще не наступил срок действия вашей ЭЦП. Вам необходимо обратиться в организацию предоставляющую Вам поддержку ЭЦП. RenveLia ни как не может помочь в решении этого вопроса.");

            // Substring match against the full certificate text, which includes subject and
            // issuer.
            if (!cert.ToString().Contains(waybillSettings.Inn))
                throw new EndUserException(
                    $"Обмен данными с АИС ЭР невозможен, так как ЭЦП принадлежит другой организации с ИНН {INN}. Вам необходимо использовать ЭЦП организации с ИНН {waybillSettings.Inn}");

            var certName = $"{cert.GetNameInfo(X509NameType.SimpleName, false)} ({cert.SerialNumber?.Substring(cert.SerialNumber.Length - 4, 4)})";
            // Unlike Validate, this uses X509Certificate2.Verify with its basic policy instead of
            // the custom chain policy.
            if (!cert.Verify())
                throw new EndUserException(
                    $"Обмен данными с АИС ЭР невозможен. Ошибка проверки ЭЦП!\nНе удалось проверить отзыв сертификата или сертификат '{certName}' не является действительным. RenveLia ни как не может помочь в решении этого вопроса.");
            return cert;
        }

        /// <summary>
        /// Splits a distinguished name into attribute name and value pairs. For example, CN="A, B",
        /// INN=123 gives CN as A, B and INN as 123, because the comma inside quotes is not a
        /// separator.
        /// </summary>
        private static Dictionary<string, string> ParseCertificatesSubject(string subject)
        {
            var dictionary = new Dictionary<string, string>();
            var quotesCounter = 0;
            var isAttr = true;
            var attrName = string.Empty;
            var attrValue = string.Empty;
            for (int i = 0; i < subject.Length; i++)
            {
                char item = subject[i];
                // Only the first '=' ends a name. Later '=' characters become part of the value.
                if (isAttr && item == '=')
                    isAttr = false;
                else if (isAttr)
                    attrName += item;
                else
                {
                    if (item == '"')
                        quotesCounter++;
                    // A separator is a comma followed by a space, with an even number of quotes so
                    // far in this value.
                    var isNextAttr = item == ',' && subject.Length >= i + 1 && subject[i + 1] == ' ' && quotesCounter % 2 == 0;
                    var isLast = subject.Length == i + 1;
                    if (isNextAttr || isLast)
                    {
                        // Skips the space after the comma so the next name does not start with it.
                        if (isNextAttr)
                            i++;
                        // The final character has not been appended yet, so it is added before the
                        // value is stored.
                        if (isLast)
                            attrValue += item;
                        isAttr = true;
                        // Outer quotes are removed and doubled quotes are collapsed, so a value
                        // written as "x ""y""" becomes x "y".
                        if (attrValue.StartsWith("\"") && attrValue.EndsWith("\""))
                            attrValue = attrValue.Substring(1, attrValue.Length - 2);
                        attrValue = attrValue.Replace("\"\"", "\"");
                       // Dictionary.Add throws ArgumentException when an attribute name repeats,
                       // for example two OU entries.
                       dictionary.Add(attrName, attrValue);
                        attrName = string.Empty;
                        attrValue = string.Empty;
                        // The quote count restarts for each attribute, so quotes in one value do
                        // not affect splitting in the next.
                        quotesCounter = 0;
                    }
                    else
                        attrValue += item;
                }
            }
            return dictionary;
        }
    }
}
