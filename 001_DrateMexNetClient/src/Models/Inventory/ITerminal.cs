/*
 * Terminal contract: process a check and produce a report, each returning a string.
 */
namespace DrateMex.Net.Client.Models.Inventory {
	public interface ITerminal {
		string Process(Check check);
		string Report();
	}
}
