using System;
using System.Net;

namespace DrateMex.Net.Client.Models.Commands
{
	// The server failed to process a request (an answer of 5xx); Message is the server's explanation.
	public class ServerException : Exception
	{
		public ServerException(HttpStatusCode statusCode, string message)
			: base(message)
		{
			StatusCode = statusCode;
		}

		public HttpStatusCode StatusCode { get; }
	}
}
