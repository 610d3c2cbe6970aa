using System;

namespace DrateMex.Net.Client.Helpers
{
	// An error whose message is meant for the user and is shown as is.
	public class EndUserException : Exception
	{
		public EndUserException(string message) : base(message)
		{
		}

		public EndUserException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
