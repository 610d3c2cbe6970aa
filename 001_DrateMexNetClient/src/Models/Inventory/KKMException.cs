using System;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A fiscal register refused an operation; ErrorCode is the driver's code (0 when the program raised it).
	/// </summary>
	public class KKMException : EndUserException
	{
		public int ErrorCode { get; set; }

		public KKMException(string message) : base(message)
		{
		}

		public KKMException(int errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}
	}
}
