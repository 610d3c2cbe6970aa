/*
 * Counts warning and error log events from the client's logger and exposes the count and a
 * has-error flag, and passes a typed barcode to the shell. The constructor registers the instance
 * as a log4net appender on that logger.
 */
using System;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using Caliburn.Micro;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace DrateMex.Net.Client.ViewModels
{
	public class Trace : ViewAware, IAppender
	{
		public Trace()
		{
			var hierarchy = (Hierarchy)LogManager.GetRepository(GetType().Assembly);
			var logger = (Logger)hierarchy.GetLogger("DrateMex.Net.Client");
			// A threshold above Warn would drop warnings before they reach this appender, so it is
			// lowered to Warn. A lower setting such as Debug is kept.
			if (logger.Level > Level.Warn)
				logger.Level = Level.Warn;
			logger.AddAppender(this);

			ErrorCount.Select(c => c > 0).Subscribe(HasError);
		}

		public NotifyValue<bool> Visible { get; set; } = new NotifyValue<bool>(false);

		public NotifyValue<int> ErrorCount { get; set; } = new NotifyValue<int>();
		public NotifyValue<bool> HasError { get; set; } = new NotifyValue<bool>();
		public NotifyValue<string> Barcode { get; } = new NotifyValue<string>();

		public string Name { get; set; }
		public ShellViewModel Shell;

		public void Scan()
		{
			if (string.IsNullOrEmpty(Barcode.Value))
				return;

			Shell.HandleBarcode(Barcode.Value, true);
			// The field is cleared after the hand-off so the next scan starts empty.
			Barcode.Value = "";
		}

		/// <summary>
		/// IAppender requires Close, and this appender has nothing to release.
		/// </summary>
		public void Close()
		{
		}

		public void DoAppend(LoggingEvent loggingEvent)
		{
			// Events below Warn are not counted. Each warning or higher adds one, which also turns
			// HasError on.
			if (loggingEvent.Level < Level.Warn)
				return;
			ErrorCount.Value++;
		}
	}
}
