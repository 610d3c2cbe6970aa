/*
 * An end-user exception for terminal failures that carries a numeric error code with the message.
 * Both constructors set the code, and the second also wraps an inner exception.
 */
using System;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class TerminalException : EndUserException
	{
		public int ErrorCode { get; set; }

		public TerminalException(int errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public TerminalException(int errorCode, string message, Exception innerException) : base(message, innerException)
		{
			ErrorCode = errorCode;
		}
	}
}
