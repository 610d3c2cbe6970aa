/*
 * Exception for a failed HTTP request that carries its status code, path and client; the message
 * joins the path and the error text.
 */
using System;
using System.Net;

namespace DrateMex.Net.Client.Models.HonestSign
{
	//Http запрос к системе ИС МП завершился неудачно
	public class HsHttpException : Exception
	{
		public HsHttpException(HsClient connect, int statusCode, string pathUri, string error = null) : base(pathUri + ": " + error)
		{
			// The unchecked cast keeps codes that have no named member.
			WebEventCode = (HttpStatusCode)statusCode;
			Url = pathUri;
			Connect = connect;
		}

		public string Url { get; set; }

		public HttpStatusCode WebEventCode { get; set; }

		public HsClient Connect { get; set; }
	}
}
