/*
 * Builds a WPF FixedDocument laid out for the given page size.
 */
using System.Windows;
using System.Windows.Documents;

namespace DrateMex.Net.Client.Models.Print {
	public interface IFixedDocumentBuilder {
		FixedDocument Build(Size pageSize);
	}
}
