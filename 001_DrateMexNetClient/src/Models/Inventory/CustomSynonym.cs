/*
 * Maps a free-text name to a product, keyed by a canonical form with every non-word character
 * removed; Create hides a clashing synonym before saving the new one.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	using System;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using Caliburn.Micro;
	using Config.NHibernate;
	using Helpers;
	using Common.NHibernate;
	using NHibernate;
	using NHibernate.Linq;

	public class CustomSynonym : BaseSync
	{
		public CustomSynonym()
		{
		}

		public CustomSynonym(string name, Product product)
		{
			this.Name = name;
			// Example: 'Aspirin-C 100 mg' becomes 'AspirinC100mg'.
			var canonical = MakeCanonical.Replace(name, "");
			this.Canonical = canonical;
			this.Product = product;
			this.IsNew = true;
		}

		public static async Task Create(ISessionAsync session, string name, Product product)
		{
			if (product == null) {
				throw new Exception("Не задан продукт для сопоставления");
			}

			var synonym = new CustomSynonym(name, product);
			//вообще у нас уникальность Name + Canonical, но заменить Canonical удобнее
			//Canonical выражение меняется в зависимости изменения выражения его формирования
			var existSynonym = await session.Query<CustomSynonym>()
				.Fetch(x => x.Product)
				.Where(x => !x.Hidden)
				.FirstOrDefault(x => x.Canonical == synonym.Canonical);
			// A visible synonym with the same canonical form is hidden only when it points to no
			// product or to another one. After the product null check, the new synonym is saved in
			// every case.
			if (existSynonym != null &&
				(existSynonym.Product == null || existSynonym.Product.GuidId != product.GuidId)) {
				await existSynonym.Hide(session);
			}
			await session.Save(synonym); 
		}
		public virtual Guid Id { get; set; }
		public virtual string Name { get; set; }
		public virtual string Canonical { get; set; }

		public virtual Product Product { get; set; }

		public static Regex MakeCanonical = new Regex(@"\W", RegexOptions.Compiled);
	}
}
