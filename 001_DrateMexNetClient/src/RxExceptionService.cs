/*
 * Rx exception service that logs each rethrown exception as a warning before throwing it again.
 */
using System;
using System.Reactive.PlatformServices;
using System.Resources;

namespace DrateMex.Net.Client
{
	public class RxExceptionService : IExceptionServices
	{
		public void Rethrow(Exception exception)
		{
			Program.Log.Warn("Ошибка при выполнении операции", exception);
			throw exception;
		}
	}
}
