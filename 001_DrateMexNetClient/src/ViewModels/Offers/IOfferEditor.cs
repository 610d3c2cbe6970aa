/*
 * Callbacks telling an offer editor an offer was committed or updated.
 */
namespace DrateMex.Net.Client.ViewModels.Offers
{
	public interface IOfferEditor
	{
		void OfferCommitted();
		void OfferUpdated();
	}
}
