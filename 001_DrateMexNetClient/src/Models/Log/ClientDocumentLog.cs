/*
 * Builds document-log entries for document actions or settings changes. Every public constructor
 * chains into the private one, which sets action, property name, local timestamp and IDs and
 * rejects zero IDs. Document constructors copy number, display name and type from a BaseDoc; the
 * settings constructor derives the type from the tab name.
 */
using System;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Log
{
    public class ClientDocumentLog : DocumentLog
    {
        public ClientDocumentLog()
        {
        }

        /// <summary>
        /// UserId is checked before LoginId, so when both are zero the UserId message is the one
        /// thrown.
        /// </summary>
        private ClientDocumentLog(DocumentLogAction action, string propertyName, uint loginId, uint userId)
        {
            Action = action;
            PropertyName = propertyName;
            Date = DateTime.Now;
            UserId = userId;
            if (UserId == 0)
            {
                throw new EndUserException("Поле UserId заполнено нулевым значением");
            }

            LoginId = loginId;
            if (LoginId == 0)
            {
                throw new EndUserException("Поле LoginId заполнено нулевым значением");
            }
        }

        /// <summary>
        /// A zero argument falls back to the document's value, e.g. loginId 0 with doc.LoginId 42
        /// logs 42; .Value throws if that nullable is empty.
        /// </summary>
        public ClientDocumentLog(BaseDoc doc, DocumentLogAction action, uint loginId, uint userId)
            : this(action, null, loginId == 0 ? doc.LoginId.Value : loginId, userId == 0 ? doc.UserId.Value : userId)
        {
            DocumentNumber = doc.NumberDoc;
            TypeDoc = doc.GetDocType();
            DocumentType = doc.DisplayName;
        }

        /// <summary>
        /// Both IDs always come from the document, with no override.
        /// </summary>
        public ClientDocumentLog(BaseDoc doc, DocumentLogAction action)
            : this(action, null, doc.LoginId.Value, doc.UserId.Value)
        {
            DocumentNumber = doc.NumberDoc;
            TypeDoc = doc.GetDocType();
            DocumentType = doc.DisplayName;
        }

        /// <summary>
        /// Here zero IDs have no fallback and reach the private constructor, which throws
        /// EndUserException.
        /// </summary>
        public ClientDocumentLog(BaseDoc doc, DocumentLogAction action, uint loginId, uint userId,
            string documentLine = null, string propertyName = null, string actionDescription = null)
            : this(action, propertyName, loginId, userId)
        {
            DocumentNumber = doc.NumberDoc;
            DocumentType = doc.DisplayName;
            TypeDoc = doc.GetDocType();
            ActionDescription = actionDescription;
            DocumentLine = documentLine;
        }

        /// <summary>
        /// The user ID is taken from the login's active app.
        /// </summary>
        public ClientDocumentLog(BaseDoc doc, DocumentLogAction action,
            Login login,
            string documentLine = null, string propertyName = null, string actionDescription = null)
            : this(action, propertyName, login.Id, login.ActiveApp.Id)
        {
            DocumentNumber = doc.NumberDoc;
            DocumentType = doc.DisplayName;
            TypeDoc = doc.GetDocType();
            ActionDescription = actionDescription;
            DocumentLine = documentLine;
        }

        public ClientDocumentLog(uint loginId, uint userId, LogItem logItem)
            : this(logItem.Action, logItem.PropertyName, loginId, userId)
        {
            DocumentNumber = string.Empty;
            DocumentType = "Изменение настроек: " + logItem.TabName;
            SettingsAction = logItem.SettingsAction;

            // Stays None when no description matches the document type.
            var typeDoc = LogDocType.None;

            var typeDocs = Enum.GetValues(typeof(LogDocType));
            // The loop does not break, so if several descriptions prefix DocumentType, the one
            // last in enum order wins.
            foreach (var item in typeDocs)
            {
                if (DocumentType.StartsWith(((LogDocType)item).GetDescription())) typeDoc = (LogDocType)item;
            }

            // The cast keeps the numeric value, so LogDocType and InventoryDocType must share
            // values.
            TypeDoc = (InventoryDocType)typeDoc;
        }
    }
}
