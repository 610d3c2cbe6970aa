/*
 * Represents a user account: identity, flags and a permission list, built from a server UserAttr
 * or created empty. Every permission check comes down to matching permission names with Match,
 * using fixed names, per-document read/write names, or shortcut maps keyed by type names. The
 * password is held in memory as a SecureString. SavePassword stores it DPAPI-encrypted for the
 * current Windows user in a BinData row keyed by Identity. TryLoadPassword restores it, and
 * GetPassword turns it back into a plain string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate;
using NHibernate.Linq;
using Common.Tools;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels;
using Common.NHibernate;
using DrateMex.Contract;

namespace DrateMex.Net.Client.Models
{
	public class Login
	{
		public const string WaybillPricing = "WaybillPricing";

		public Login()
		{
			Permissions = new List<Permission>();
		}

		/// <summary>
		/// When updatePermissionIds is false, each Permission is built from its name only; server
		/// ids are copied only on request. The remaining fields and the password come from
		/// UpdateFromAttr.
		/// </summary>
		public Login(UserAttr attrs, bool updatePermissionIds = false)
		{
			Id = attrs?.Id ?? 0;
			Permissions = attrs.Permissions.Select(x => {
				var result = new Permission(x.Name);
				if (updatePermissionIds)
					result.Id = x.Id;
				return result;
			}).ToList();
			UpdateFromAttr(attrs);
		}

		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
		public virtual string Identity { get; set; }
		/// <summary>
		/// For example, Name "Shop" and Identity "shop1" give "Shop (shop1)".
		/// </summary>
		public virtual string DisplayName => Name + " (" + Identity + ")";
		public virtual string PasswordHash { get; set; }
		public virtual string Inn { get; set; }
		public virtual bool PhoneConfirmationRequired { get; set; }
		public virtual bool Disabled { get; set; }
		[Ignore]
		public virtual SecureString Password { get; set; }
		public virtual IList<Permission> Permissions { get; set; }
		public virtual decimal RevenueShare { get; set; } = 100;
		[Ignore]
		public virtual App ActiveApp { get; set; }

		/// <summary>
		/// A null or empty password leaves the current Password unchanged. The char array is pinned
		/// with fixed so the SecureString constructor can copy from a stable pointer.
		/// </summary>
		public virtual unsafe void UpdatePassword(string password)
		{
			if (!string.IsNullOrEmpty(password)) {
				var chars = password.ToCharArray();
				fixed (char* pChars = chars) {
					Password = new SecureString(pChars, chars.Length);
				}
			}
		}

		public virtual bool HasStockPermission()
		{
			return HasPermission("STCK");
		}

		public virtual bool HasCashPermission()
		{
			return HasPermission("CASH");
		}


		public virtual bool HasRecordCheckVideoPermission()
		{
			return HasPermission("CheckVideo");
		}

		/// <summary>
		/// True when any permission name matches; with an empty list every such check is false.
		/// </summary>
		public virtual bool HasPermission(string name)
		{
			return Permissions.Any(r => r.Name.Match(name));
		}

		public virtual bool HasHonestSignExchange()
		{
			return HasPermission("HonestSignExchange");
		}

		public virtual bool HasCheckReturn()
		{
			return HasPermission("CheckReturn");
		}

		public virtual bool HasAutoOrder()
		{
			return HasPermission("AutoOrder");
		}
		/// <summary>
		/// Each listed PermissionItem maps to one "&lt;Item&gt;Read" name; ShowInventory and
		/// ShowStockAssortment are used as they are. Only the branch whose item equals the argument
		/// sets result, so unlisted items such as InventoryDoc return false.
		/// </summary>
		public virtual bool HasReadPermission(PermissionItem item)
		{
			var result = false;

			if (item == PermissionItem.WaybillDoc)
				result = Permissions.Any(r => r.Name.Match("WaybillRead"));
			if (item == PermissionItem.ReassessmentDoc)
				result = Permissions.Any(r => r.Name.Match("ReassessmentDocRead"));
			if (item == PermissionItem.WriteoffDoc)
				result = Permissions.Any(r => r.Name.Match("WriteoffDocRead"));
			if (item == PermissionItem.ReturnToSupplier)
				result = Permissions.Any(r => r.Name.Match("ReturnToSupplierRead"));
			if (item == PermissionItem.DisplacementDoc)
				result = Permissions.Any(r => r.Name.Match("DisplacementDocRead"));
			if (item == PermissionItem.UnpackingDoc)
				result = Permissions.Any(r => r.Name.Match("UnpackingDocRead"));
			if (item == PermissionItem.ShippingDoc)
				result = Permissions.Any(r => r.Name.Match("ShippingDocRead"));
			if (item == PermissionItem.QuarantineDoc)
				result = Permissions.Any(r => r.Name.Match("QuarantineDocRead"));
			if (item == PermissionItem.InventoryDoc2)
				result = Permissions.Any(r => r.Name.Match("InventoryDoc2Read"));
			if (item == PermissionItem.ReferenceBook)
				result = Permissions.Any(r => r.Name.Match("ReferenceBookRead"));
			if (item == PermissionItem.Report)
				result = Permissions.Any(r => r.Name.Match("ReportRead"));
			if (item == PermissionItem.ShowInventory)
				result = Permissions.Any(r => r.Name.Match("ShowInventory"));
			if (item == PermissionItem.ShowStockAssortment)
				result = Permissions.Any(r => r.Name.Match("ShowStockAssortment"));

			return result;
		}

		/// <summary>
		/// Uses the same scheme with "&lt;Item&gt;Write" names; StockShelfWrite and StockReject are
		/// used as they are, and Settings maps to SettingsWrite. InventoryDoc, StockShelfWrite,
		/// StockReject and Settings appear only here, and unlisted items such as ShowInventory
		/// return false.
		/// </summary>
		public virtual bool HasWritePermission(PermissionItem item)
		{
			var result = false;

			if (item == PermissionItem.WaybillDoc)
				result = Permissions.Any(r => r.Name.Match("WaybillWrite"));
			if (item == PermissionItem.InventoryDoc)
				result = Permissions.Any(r => r.Name.Match("InventoryDocWrite"));
			if (item == PermissionItem.ReassessmentDoc)
				result = Permissions.Any(r => r.Name.Match("ReassessmentDocWrite"));
			if (item == PermissionItem.WriteoffDoc)
				result = Permissions.Any(r => r.Name.Match("WriteoffDocWrite"));
			if (item == PermissionItem.ReturnToSupplier)
				result = Permissions.Any(r => r.Name.Match("ReturnToSupplierWrite"));
			if (item == PermissionItem.DisplacementDoc)
				result = Permissions.Any(r => r.Name.Match("DisplacementDocWrite"));
			if (item == PermissionItem.UnpackingDoc)
				result = Permissions.Any(r => r.Name.Match("UnpackingDocWrite"));
			if (item == PermissionItem.ShippingDoc)
				result = Permissions.Any(r => r.Name.Match("ShippingDocWrite"));
			if (item == PermissionItem.QuarantineDoc)
				result = Permissions.Any(r => r.Name.Match("QuarantineDocWrite"));
			if (item == PermissionItem.InventoryDoc2)
				result = Permissions.Any(r => r.Name.Match("InventoryDoc2Write"));
			if (item == PermissionItem.ReferenceBook)
				result = Permissions.Any(r => r.Name.Match("ReferenceBookWrite"));
			if (item == PermissionItem.StockShelfWrite)
				result = Permissions.Any(r => r.Name.Match("StockShelfWrite"));
			if (item == PermissionItem.StockReject)
				result = Permissions.Any(r => r.Name.Match("StockReject"));
			if (item == PermissionItem.Settings)
				result = Permissions.Any(r => r.Name.Match("SettingsWrite"));

			return result;
		}

		public virtual bool HasOrderPermission()
		{
			return Permissions.Any(r => r.Name.Match("ORDR"));
		}

		public virtual bool CanPrint<T>()
		{
			return HasPermission(Permission.ShortcutPrintMap, typeof(T));
		}

		public virtual bool CanPrint<T, T1>()
		{
			return HasPermission(Permission.ShortcutPrintMap, typeof(T), typeof(T1));
		}

		public virtual bool CanPrint<T>(Type context)
		{
			return HasPermission(Permission.ShortcutPrintMap, typeof(T), context);
		}

		/// <summary>
		/// The lookup key is the model's runtime type name plus the key, so type Foo with key Bar
		/// checks "Foo.Bar".
		/// </summary>
		public virtual bool CanExport(object model, string key)
		{
			return CanExport(model.GetType().Name + "." + key);
		}

		public virtual bool CanExport(string key)
		{
			return Check(Permission.ShortcutExportMap, key);
		}

		/// <summary>
		/// Type names are joined with dots, so CanPrint&lt;A, B&gt;() looks up "A.B" in the map.
		/// </summary>
		public virtual bool HasPermission(Dictionary<string, string> map, params Type[] types)
		{
			var key = types.Implode(t => t.Name, ".");
			return Check(map, key);
		}

		/// <summary>
		/// Maps an action key to the permission name it requires, then checks that name against
		/// Permissions.
		/// </summary>
		private bool Check(Dictionary<string, string> map, string key)
		{
			var shortcut = map.GetValueOrDefault(key);
			//если сочетание не известно то действие разрешено
			if (shortcut == null)
				return true;
			return Permissions.Any(p => p.Name.Match(shortcut));
		}

		/// <summary>
		/// Payload holds 20 random entropy bytes followed by the DPAPI ciphertext, and
		/// TryLoadPassword relies on that 20-byte prefix. An existing BinData row for this Identity
		/// is reused; otherwise a new row is created.
		/// </summary>
		public virtual void SavePassword(ISession session, string password)
		{
			var entropy = new byte[20];
			using (var rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(entropy);
			}

			var bytes = Encoding.UTF8.GetBytes(password);
			var data = ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser);
			var result = session.Query<BinData>().FirstOrDefault(x => x.KeyName == Identity) ?? new BinData {
				KeyName = Identity
			};
			result.Payload = entropy.Concat(data).ToArray();
			session.Save(result);
		}

		/// <summary>
		/// Returns false when no row or payload exists for Identity, or when Unprotect throws.
		/// CurrentUser scope means data saved by another Windows user cannot be decrypted.
		/// </summary>
		public virtual bool TryLoadPassword(IStatelessSession session)
		{
			var data = session.Query<BinData>().FirstOrDefault(x => x.KeyName == Identity);
			if (data?.Payload == null)
				return false;

			var entropy = data.Payload.Take(20).ToArray();
			var payload = data.Payload.Skip(20).ToArray();
			try {
				var bytes = ProtectedData.Unprotect(payload, entropy, DataProtectionScope.CurrentUser);
				UpdatePassword(Encoding.UTF8.GetString(bytes));
				return true;
			}
			catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Overwrites name, identity, hash and the disabled flag from the server. The password is
		/// replaced only when attrs.Password is non-empty.
		/// </summary>
		public virtual void UpdateFromAttr(UserAttr attrs)
		{
			PasswordHash = attrs.PasswordHash;
			Identity = attrs.Identity;
			Name = attrs.Name;
			Disabled = attrs.Disabled;
			UpdatePassword(attrs.Password);
		}

		/// <summary>
		/// Copies the SecureString into unmanaged Unicode memory, then reads it into a managed
		/// string. The finally block zeroes and frees that buffer even if reading throws.
		/// </summary>
		public virtual string GetPassword()
		{
			var deref = IntPtr.Zero;
			string result = null;
			try {
				deref = Marshal.SecureStringToGlobalAllocUnicode(Password);
				result = Marshal.PtrToStringUni(deref);
			}
			finally {
				Marshal.ZeroFreeGlobalAllocUnicode(deref);
			}
			return result;
		}
	}
}
