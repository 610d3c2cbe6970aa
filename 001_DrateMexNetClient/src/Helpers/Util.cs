using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models;
using log4net;

namespace DrateMex.Net.Client.Helpers
{
	public static class Util
	{
		internal static ILog Log = LogManager.GetLogger(typeof(Util));

		// Fire and forget: a failure of the task is logged, a cancellation is not.
		public static void LogResult(this Task task)
		{
			task?.ContinueWith(t => {
				if (t.IsFaulted)
					Log.Error("Ошибка при выполнении задачи", t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception);
			}, TaskContinuationOptions.ExecuteSynchronously);
		}

		// Reads a property path such as "Product.Name"; null when a step is null or missing.
		public static object GetValue(object value, string path)
		{
			foreach (var name in path.Split('.')) {
				if (value == null)
					return null;
				var property = value.GetType().GetProperty(name);
				if (property == null)
					return null;
				value = property.GetValue(value, null);
			}
			return value;
		}

		private static string FirstError(IDataErrorInfo2 value)
		{
			return value.FieldsForValidate.Select(x => value[x]).FirstOrDefault(x => !String.IsNullOrEmpty(x));
		}

		public static bool IsValid(IDataErrorInfo2 value)
		{
			return FirstError(value) == null;
		}

		// Throws the first validation message for the user.
		public static void Validate(this IDataErrorInfo2 value)
		{
			var error = FirstError(value);
			if (error != null)
				throw new EndUserException(error);
		}

		// Null when the phone is a Russian mobile number (+79001234567, 89001234567 or 9001234567), else the message.
		public static string ValidatePhone(string phone, string name)
		{
			if (Regex.IsMatch(phone ?? "", @"^(\+7|8|7)?9\d{9}$"))
				return null;
			return $"Поле '{name}' должно содержать номер мобильного телефона в формате +79001234567";
		}

		// A product barcode: EAN-8, UPC-A, EAN-13 or ITF-14, digits only.
		public static bool IsValidBarCode(string value)
		{
			return value != null && Regex.IsMatch(value, @"^(\d{8}|\d{12,14})$");
		}
	}
}
