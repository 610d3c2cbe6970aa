/*
 * Formats exceptions for log4net. It writes any loader exceptions of a type-load failure, prefixes
 * a MySql error code when Chain() yields one, then writes the full exception and may publish a
 * RepairDb bus message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DrateMex.Net.Client.Helpers;
using Common.Tools.Helpers;
using Devart.Data.MySql;
using log4net.ObjectRenderer;
using ReactiveUI;

namespace DrateMex.Net.Client
{
	public class ExceptionRenderer : IObjectRenderer
	{
		private IMessageBus _Bus;

		public ExceptionRenderer(IMessageBus bus)
		{
			_Bus = bus;
		}

		public void RenderObject(RendererMap rendererMap, object obj, TextWriter writer)
		{
			var loadException = obj as ReflectionTypeLoadException;
			if (loadException != null) {
				foreach (var ex in loadException.LoaderExceptions)
					writer.WriteLine(ex);
			}

			Exception exception = (Exception)obj;
			var mysqlException = exception.Chain().OfType<MySqlException>().FirstOrDefault();
			if (mysqlException != null) {
				writer.Write($"MySql ErrorCode = {mysqlException.Code}, ");
			}
			writer.Write(exception.ToString());
			if (exception.IsDbFilesCorrupted()) {
				// The bus is optional: when it is null, the repair request is simply skipped.
				_Bus?.SendMessage<string>("RepairDb", null);
			}
		}
	}
}
