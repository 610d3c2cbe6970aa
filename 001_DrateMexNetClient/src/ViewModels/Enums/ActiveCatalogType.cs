/*
 * Which catalog view is active: undefined, catalog or catalog name.
 */
namespace DrateMex.Net.Client.ViewModels.Enums
{
	public enum ActiveCatalogType
	{
		Undefined = 0,
		Catalog = 1,
		CatalogName = 2
	}
}
