/*
 * Defines a disposable client contract for a remote service. It validates its setup, pages through
 * documents, and reads branches, subjects and single documents. It also resolves SGTIN and SSCC
 * codes, uploads an XML document and lists rejections. Most calls are asynchronous and accept an
 * optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;
using DocumentReestr = DrateMex.Net.Client.Models.HonestSign.Xml.DocumentReestr;

namespace DrateMex.Net.Client.Models.HonestSign
{
    public interface IHsClient : IDisposable
    {
        void Validate();
        /// <summary>
        /// sizePage defaults to 50 and filter may stay null. T must derive from Json.Document, and
        /// the call returns an array of that type.
        /// </summary>
        Task<T[]> GetDocuments<T>(int sizePage = 50, Json.DocumentFilter filter = null, CancellationToken token = default)
            where T : Json.Document;
        Task<Branch> GetBranch(string id);
        /// <summary>
        /// The two overloads differ by argument type: a string id yields Task&lt;string&gt;, while
        /// a Guid yields a Subject.
        /// </summary>
        Task<string> GetSubject(string id);
        Task<Subject> GetSubject(Guid id);
        Task<T> GetDocument<T>(Guid id, bool getTicket = false, HsLogLevel logLevel = HsLogLevel.None,
            CancellationToken token = default);
        Task<JsonSgtin[]> GetSgtins(string[] ids, CancellationToken token = default);
        Task<JsonSgtin[]> GetSscc(string sscc);
        Task<Json.UploadResult> UploadDoc(Document doc, HsLogLevel logLevel = HsLogLevel.Upload);
        Task<Json.RejectionResult> GetRejections(object filterIn, CancellationToken cancellationToken = default);
        string Name { get; }
    }
}
