namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A node of the ICD-10 (МКБ) tree, with the number of its children.
	/// </summary>
	public class MkbCatalogName
	{
		public virtual int Id { get; set; }
		public virtual MkbCatalogName Parent { get; set; }
		public virtual string Code { get; set; }
		public virtual string ParentCode { get; set; }
		public virtual string Name { get; set; }
		public virtual int NodeCount { get; set; }
		public virtual string AdditionalInfo { get; set; }
	}
}
