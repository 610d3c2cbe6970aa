using Caliburn.Micro;

namespace DrateMex.Net.Client.Models.Results
{
	// The outcome of a TaskResult, filled in as its task ends.
	public class TaskArgs : ResultCompletionEventArgs
	{
	}
}
