/*
 * Wraps a caught exception, reusing its message and keeping it as the inner exception, together
 * with the IKKM instance involved.
 */
using System;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Hardware.Exceptions
{
	public class OutOfPaperException : Exception
	{
		public IKKM Kkm { get; private set; }

		public OutOfPaperException(Exception exception, IKKM kkm)
			: base(exception.Message, exception)
		{
			Kkm = kkm;
		}
	}
}
