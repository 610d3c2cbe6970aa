/*
 * Holds one party record built from one of three JSON shapes. Each constructor fills only the
 * fields its source carries and leaves the rest null.
 */
using System;
using DrateMex.Net.Client.Models.HonestSign.Json;
using JSON = DrateMex.Net.Client.Models.HonestSign.Json;

namespace DrateMex.Net.Client.Models.HonestSign
{
	public class Subject
	{
		public virtual Guid Id  { get; set; }

		public virtual string Name { get; set; }

		public virtual string Inn { get; set; }

		public virtual string Kpp { get; set; }

		/// <summary>
		/// Основной государственный регистрационный номер
		/// </summary>
		public virtual string Ogrn { get; set; }

		/// <summary>
		/// Адрес без индекса
		/// </summary>
		public virtual string Address { get; set; }

		public Subject()
		{
		}

		public Subject(JSON.Subject subject)
		{
			Id = subject.SystemSubjId;
			Name = subject.OrgName;
			// A null OrgAddress leaves Address null.
			Address = subject.OrgAddress?.ToString();
			Inn = subject.Inn;
			Kpp = subject.Kpp;
			Ogrn = subject.Ogrn;
		}

		public Subject(JSON.TrustedPartner partner)
		{
			Id = partner.SystemSubjId;
			Name = partner.OrgName;
			Inn = partner.Inn;
		}

		public Subject(JSON.User user)
		{
			Id = user.UserId;
			// Parts are joined with spaces. A null MiddleName gives "Last First " with a trailing
			// space.
			Name = user.LastName + " " + user.FirstName + " " + user.MiddleName;
		}
	}
}
