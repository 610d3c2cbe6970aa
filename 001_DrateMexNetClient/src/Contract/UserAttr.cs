using System.Collections.Generic;

namespace DrateMex.Contract
{
	/// <summary>A user as the server sends it after sign-in, confirmation or a password reset.</summary>
	public class UserAttr
	{
		public uint Id { get; set; }
		public string Identity { get; set; }
		public string Name { get; set; }
		public string Password { get; set; }
		public string PasswordHash { get; set; }
		public bool PhoneConfirmationRequired { get; set; }
		public bool Disabled { get; set; }
		public uint HomeAppId { get; set; }
		public List<PermissionAttr> Permissions { get; set; } = new List<PermissionAttr>();
	}

	public class PermissionAttr
	{
		public uint Id { get; set; }
		public string Name { get; set; }
	}
}
