using System.Collections.Generic;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A permission of a login, matched by name.
	/// </summary>
	public class Permission
	{
		/// <summary>
		/// Keys "<Type>.<Type>" (print) and "<model type>.<key>" (export) to the permission
		/// they need; a key absent here is allowed. No restriction is known to this code.
		/// </summary>
		public static readonly Dictionary<string, string> ShortcutPrintMap = new Dictionary<string, string>();
		public static readonly Dictionary<string, string> ShortcutExportMap = new Dictionary<string, string>();

		public Permission()
		{
		}

		public Permission(string name)
		{
			Name = name;
		}

		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
	}

	/// <summary>
	/// A binary value stored by key (the login's protected password).
	/// </summary>
	public class BinData
	{
		public virtual uint Id { get; set; }
		public virtual string KeyName { get; set; }
		public virtual byte[] Payload { get; set; }
	}
}
