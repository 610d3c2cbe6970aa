/*
 * Tells whether an object has not yet been posted.
 */
namespace DrateMex.Net.Client.Models.Print {
	public interface ICanBePosted {
		bool IsNotPosted { get; }
	}
}
