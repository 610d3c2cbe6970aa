/*
 * Holds the client's local settings: sync and update timestamps, debug switches, retention limits
 * for unposted documents and a machine-bound client token. CheckToken creates the token once and
 * keeps it DPAPI-encrypted in ClientTokenV2. GetClientToken turns it into a hash. SafeSave writes
 * the instance onto the stored settings row when one exists. The indexer validates the two
 * retention fields named in FieldsForValidate.
 */
using System;

using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using DrateMex.Net.Client.Helpers;
using Common.NHibernate;
using log4net;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models
{
	public class LocalSettings : BaseNotify, IDataErrorInfo2
	{
		private static ILog log = LogManager.GetLogger(typeof(LocalSettings));

		/// <summary>
		/// Backing fields for the four Hs timestamps, whose setters go through
		/// BaseNotify.OnPropertyChanged instead of being plain auto-properties.
		/// </summary>
		private DateTime? _hsLastUploadSuccess;
		private DateTime? _hsLastUploadError;
		private DateTime? _hsLastDownloadSuccess;
		private DateTime? _hsLastDownloadError;

		public virtual Guid Id { get; set; }
		public virtual DateTime LastSync { get; set; }
		public virtual DateTime ServerLastSync { get; set; }
		public virtual Guid? ServerLastSyncToken { get; set; }
		public virtual DateTime? LastUpdate { get; set; }
		public virtual DateTime LastLeaderCalculation { get; set; }
		[SnakeCase]
		public virtual double DebugTimeout { get; set; }
		[SnakeCase]
		public virtual bool DebugFault { get; set; }
		[SnakeCase]
		public virtual bool DebugKKMFault { get; set; }
		[SnakeCase]
		public virtual bool DebugTerminalFault { get; set; }
		[SnakeCase]
		public virtual bool DebugLoud { get; set; }
		[SnakeCase]
		public virtual bool DebugUseTestSign { get; set; }
		[SnakeCase]
		public virtual string DebugDiadokSignerINN { get; set; }
		[SnakeCase]
		public virtual bool DebugStopSync { get; set; }
		[SnakeCase]
		public virtual int DebugDownloadPart { get; set; }

		[Logging("Дополнительно", "Глубина загрузки истории документов при кумулятивном обновлении", typeof(int))]
		public virtual int MaxHistoryDepthInMonths { get; set; } = 3;

		public virtual string ClientTokenV2 { get; set; }
		public virtual int MappingToken { get; set; }

		[SnakeCase]
		public virtual bool HsAutoProcessOpenForm { get; set; }
		[SnakeCase]
		public virtual bool HsNotifySentDocument { get; set; }
		[SnakeCase]
		public virtual DateTime? HsLastUploadSuccess {
			get => _hsLastUploadSuccess;
			set => OnPropertyChanged(ref _hsLastUploadSuccess, value);
		}
		[SnakeCase]
		public virtual DateTime? HsLastUploadError {
			get => _hsLastUploadError;
			set => OnPropertyChanged(ref _hsLastUploadError, value);
		}
		[SnakeCase]
		public virtual DateTime? HsLastDownloadSuccess {
			get => _hsLastDownloadSuccess;
			set => OnPropertyChanged(ref _hsLastDownloadSuccess, value);
		}
		[SnakeCase]
		public virtual DateTime? HsLastDownloadError {
			get => _hsLastDownloadError;
			set => OnPropertyChanged(ref _hsLastDownloadError, value);
		}
		[SnakeCase]
		public virtual bool UpdateMnn { get; set; }

		/// <summary>
		/// The defaults 3 and 9 lie inside the ranges the indexer accepts, 1 to 9 and 1 to 99.
		/// </summary>
		public virtual uint DeleteNotPostOlderThan { get; set; } = 3;
		public virtual uint DeleteNotPostReturnDocOlderThan { get; set; } = 9;

		public LocalSettings()
		{
		}

		public LocalSettings(int mappingToken) : this()
		{
			MappingToken = mappingToken;
		}

		/// <summary>
		/// Clearing LastUpdate makes CheckUpdateCondition return the empty-database prompt, and
		/// both sync dates go back to their earliest value.
		/// </summary>
		public virtual void ResetTimestamps()
		{
			LastUpdate = null;
			ServerLastSync = DateTime.MinValue;
			LastSync = DateTime.MinValue;
		}

		/// <summary>
		/// Returns a prompt, or null when no prompt is needed. A null LastUpdate gives the
		/// empty-database text. Data older than 8 hours gives the stale text: updated at 09:00 and
		/// checked at 18:00 is 9 hours old.
		/// </summary>
		public virtual string CheckUpdateCondition()
		{
			if (LastUpdate == null)
				return "База данных программы не заполнена. Выполнить обновление?";

			if (LastUpdate < DateTime.Now.AddHours(-8))
				return "Вы работаете с устаревшим набором данных. Выполнить обновление?";

			return null;
		}

		public virtual void CheckToken()
		{
			try {
				// An empty or null result leads to a new token replacing ClientTokenV2; this
				// includes the null that GetClientToken returns when decoding fails.
				var isTestToken = string.IsNullOrEmpty(GetClientToken());
				if (isTestToken)
				{
					var token = Guid.NewGuid().ToByteArray();
					// LocalMachine scope lets any account on this computer decrypt the value. No
					// entropy is passed, matching the Unprotect call in GetClientToken.
					ClientTokenV2 = Convert.ToBase64String(ProtectedData.Protect(token, null, DataProtectionScope.LocalMachine));
				}
			}
			catch (Exception ex) {
				log.Error("Не удалось сгенерировать токен приложения", ex);
			}
		}

		/// <summary>
		/// Returns an empty string when no token is stored and null when decoding fails. Otherwise
		/// returns the SHA-1 of "guid|dir" as 40 uppercase hex characters. The directory defaults
		/// to the app base directory, so the same stored token gives a different value per folder.
		/// </summary>
		public virtual string GetClientToken(string dir = null)
		{
			try {
				dir = dir ?? AppContext.BaseDirectory;
				if (string.IsNullOrEmpty(ClientTokenV2))
					return "";
				var encoding = Encoding.UTF8;

				var token = new Guid(ProtectedData.Unprotect(Convert.FromBase64String(ClientTokenV2), null, DataProtectionScope.LocalMachine)).ToString() + "|" + dir;
				var hash = SHA1.Create().ComputeHash(encoding.GetBytes(token));
				return string.Join("", hash.Select(x => x.ToString("X2")));
			}
			catch (Exception e) {
				log.Error("Ошибка при получение токена приложения", e);
				return null;
			}
		}

		public virtual void SafeSave(ISession session)
		{
			// These four sync field names are passed to Inventory.Stock.Copy together with the
			// source and target objects.
			var retainFields = new[] {
				"LastSync",
				"ServerLastSync",
				"ServerLastSyncToken",
				"LastUpdate",
			};

			// Only the first row is read, so the table is treated as holding a single settings
			// row. Updating that row in place avoids inserting a second row when this instance is
			// a different object.
			var current = session.Query<LocalSettings>().FirstOrDefault();
			if (current != null) {
				Inventory.Stock.Copy(this, current, retainFields);
				session.Update(current);
			}
			else {
				session.SaveOrUpdate(this);
			}
		}

		public virtual string[] FieldsForValidate => new[] {
			nameof(DeleteNotPostOlderThan),
			nameof(DeleteNotPostReturnDocOlderThan),
		};

		public virtual string Error { get; }
		/// <summary>
		/// Returns null when the value is valid. Because the properties are uint, the &lt; 1 checks
		/// catch only 0. For example, DeleteNotPostOlderThan = 10 returns the maximum-9 message.
		/// Column names not listed fall through to null.
		/// </summary>
		public virtual string this[string columnName] {
			get {
				switch (columnName) {
					case nameof(DeleteNotPostOlderThan):
						if (DeleteNotPostOlderThan < 1)
							return "Параметр \"Удалять непроведенные расходные документы (кроме возврата поставщику) старше\" указан меньше 1";
						if (DeleteNotPostOlderThan >= 10)
							return "Параметр \"Удалять непроведенные расходные документы (кроме возврата поставщику) старше\" превышает максимальное значение 9";
						break;
					case nameof(DeleteNotPostReturnDocOlderThan):
						if (DeleteNotPostReturnDocOlderThan < 1)
							return "Параметр \"Удалять непроведенные расходные документы: \"Возврат поставщику\" старше\" указан меньше 1";
						if (DeleteNotPostReturnDocOlderThan >= 100)
							return "Параметр \"Удалять непроведенные расходные документы: \"Возврат поставщику\" старше\" превышает максимальное значение 99";
						break;
				}
				return null;
			}
		}
	}
}
