/*
 * Tells whether an operation was cancelled.
 */
namespace DrateMex.Net.Client.Models.Results {
	public interface ICancelable {
		bool WasCancelled { get; }
	}
}
