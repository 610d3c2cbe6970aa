using System;

namespace DrateMex.Net.Client
{
	/// <summary>
	/// Sent on the message bus after rows of a mapped type were written, so open screens can
	/// reload. Ids null means the changed rows are not known.
	/// </summary>
	public class DbChangedMessage
	{
		public DbChangedMessage(Type type, object sender, object[] ids)
		{
			Type = type;
			Sender = sender;
			Ids = ids;
		}

		public Type Type { get; }
		// The screen that made the change, or null.
		public object Sender { get; }
		public object[] Ids { get; }
	}
}
