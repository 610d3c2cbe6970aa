namespace Common.Tools
{
	// A message for the user: a warning is shown inline, an error in a dialog.
	public class Message
	{
		public Message(string text, bool isError = false)
		{
			MessageText = text;
			IsError = isError;
		}

		public string MessageText { get; }
		public bool IsError { get; }
		public bool IsWarning => !IsError;

		public static Message Warning(string text)
		{
			return new Message(text);
		}

		public static Message Error(string text)
		{
			return new Message(text, true);
		}

		public override string ToString()
		{
			return MessageText;
		}
	}
}
